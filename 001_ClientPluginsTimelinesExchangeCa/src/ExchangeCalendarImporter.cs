/*
 * Turns calendar entries for a time window into ManicTime activities, reading them from one of two
 * backends chosen by the timeline's stored settings. The public GetEvents fetches either from the
 * legacy Exchange service, using two stored properties, or from the Office 365 service, using the
 * access token. Both fetches widen the window by a day on each side and pass the raw items to a
 * private overload. That overload filters items to the window, builds display names, assigns
 * groups and returns one activity per kept item, using caller-supplied factories for groups and
 * activities.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CalendarItemType = Exchange365WS.CalendarItemType;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public static class ExchangeCalendarImporter
	{
		/// <summary>
		/// Stored properties are checked first, so a timeline with both those properties and an
		/// access token uses the legacy service, and one with neither throws.
		/// </summary>
		public static Activity[] GetEvents(
			ExchangeCalendarTimeline timeline,
			Func<Group> getNewGroup,
			Func<Activity> getNewActivity,
			DateTime from,
			DateTime to,
			Office365CalendarService office365CalenderService,
			Func<string, string> decryptPassword,
			TimeSpan dayStartShift)
		{
			if (timeline.Properties.TryGetValue("53fba0e0-030b-4df9-96a2-4ca154b9b6d3:PropertyX", out var encryptedPassword)
			    && timeline.Properties.TryGetValue("b5a38e20-0e4a-4713-87ad-cdf58c08f89c:PropertyZ", out var exchange))
			{
				var cal = LegacyApi.ExchangeCalendarService.GetCalendarItems((string)exchange, decryptPassword((string)encryptedPassword),
					from.AddDays(-1), to.AddDays(1));
				return GetEvents(getNewActivity, getNewGroup, cal.ToArray(), from, to, dayStartShift);
			}
			if (timeline.AccessToken != null)
			{
				// The calendar sequence and the timezone lookup are both blocked on through
				// Result, so this method runs synchronously.
				var calendars = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();

				var timezoneSettings = office365CalenderService.GetTimezoneSetting(timeline);
				// When no calendars are selected, every returned calendar is placed in the
				// primary-calendar group.
				return GetEvents(getNewActivity, getNewGroup, calendars.Result, from, to, dayStartShift, timezoneSettings.Result, timeline.SelectedCalendars.IsNullOrEmpty());
			}

			throw new Exception("Invalid state");
		}

		private static Activity[] GetEvents(
			Func<Activity> getNewActivity,
			Func<Group> getNewGroup,
			CalendarWithItems[] calendars,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift,
			Office365TimeZone timezoneSettings,
			bool usePrimaryCalendar)
		{
			var list = new List<Activity>();

			// The timezone id returned by the service must be a system timezone id known to this
			// machine, or FindSystemTimeZoneById throws.
			var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneSettings.TimeZone);

			for (var i = 0; i < calendars.Length; i++)
			{
				var calendar = calendars[i];
				// A fresh group is made for each calendar, and SourceId is the calendar name, so
				// two calendars with the same name get the same key.
				var group = usePrimaryCalendar ? getNewGroup().GetGroupForPrimaryCalendar() : getNewGroup().GetGroup(calendar.CalendarData.Name, calendar.CalendarData.Color);
				var items = calendar.Items;

				for (var j = 0; j < items.Length; j++)
				{
					var eventItem = items[j];
					// An all-day event is kept only when its start equals from after
					// GetShiftedTime with dayStartShift.
					if (eventItem.IsAllDay)
					{
						if (from.GetShiftedTime(dayStartShift) != eventItem.Start.DateTime)
						{
							continue;
						}
					}

					var startEnd = CalendarItemService.GetTimes(eventItem, timeZone, from, to);

					// GetTimes returning null drops a timed event, while all-day events ignore
					// this result.
					if (!eventItem.IsAllDay && startEnd == null)
					{
						continue;
					}

					var activity = getNewActivity();

					activity.SourceId = eventItem.Id;
					// Example: subject Standup, location Room 4 and categories Blue, Work give
					// Standup (Room 4) [Blue, Work].
					activity.DisplayName = eventItem.Subject + (string.IsNullOrEmpty(eventItem.Location?.DisplayName) ? "" : $" ({eventItem.Location.DisplayName})")
						+ (eventItem.Categories == null || eventItem.Categories.Count <= 0 ? "" : $" [{string.Join(", ", eventItem.Categories)}]");

					var subject = eventItem.Subject;

					if (eventItem.IsAllDay)
					{
						// All-day events span the whole window and are marked inactive.
						activity.StartTime = from;
						activity.EndTime = to;
						activity.IsActive = false;
					}
					else
					{
						activity.StartTime = startEnd.StartTime;
						activity.EndTime = startEnd.EndTime;
					}

					activity.Group = group;

					activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);

					activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);

					list.Add(activity);
				}
			}

			return list.ToArray();
		}

		private static Group GetGroupForPrimaryCalendar(this Group group)
		{
			group.DisplayName = "PrimaryCalendar";

			group.SourceId = "PrimaryCalendar";

			group.DisplayKey = group.DisplayName;

			group.Color = ColorHelper.RgbValuesToColor(0, 0, 0);

			return group;
		}

		/// <summary>
		/// Keys the group by calendar name, and a null color falls back to black.
		/// </summary>
		private static Group GetGroup(this Group group, string name, string? color)
		{
			group.DisplayName = name;

			group.DisplayKey = group.DisplayName;

			group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(0, 0, 0);

			group.SourceId = name;

			return group;
		}

		/// <summary>
		/// Legacy mapping: every item shares one primary-calendar group built once, and times come
		/// from ToClockLocalTime.
		/// </summary>
		private static Activity[] GetEvents(Func<Activity> getNewActivity,
				Func<Group> getNewGroup,
				CalendarItemType[] items,
				DateTime from,
				DateTime to,
				TimeSpan dayStartShift)
		{
			var group = getNewGroup();

			var list = new List<Activity>();

			group.DisplayName = "PrimaryCalendar";
			group.SourceId = "PrimaryCalendar";
			group.DisplayKey = group.DisplayName;
			group.Color = ColorHelper.RgbValuesToColor(0, 0, 0);

			for (var i = 0; i < items.Length; i++)
			{
				var eventItem = items[i];
				if (eventItem.IsAllDayEvent)
				{
					// Same all-day rule as the Office 365 path, but the start is converted with
					// ToClockLocalTime.
					if (from.GetShiftedTime(dayStartShift) != eventItem.Start.ToClockLocalTime())
					{
						continue;
					}
				}

				// Timed events wholly outside the window, which the widened fetch returns, are
				// skipped.
				if (!eventItem.IsAllDayEvent && (eventItem.End.ToClockLocalTime() <= from || eventItem.Start.ToClockLocalTime() >= to))
				{
					continue;
				}

				var activity = getNewActivity();

				activity.SourceId = eventItem.ItemId.Id;
				activity.DisplayName = eventItem.Subject + (string.IsNullOrEmpty(eventItem.Location) ? "" : $" ({eventItem.Location})")
					+ (eventItem.Categories == null || eventItem.Categories.Length == 0 ? "" : $" [{string.Join(", ", eventItem.Categories)}]");

				var subject = eventItem.Subject;

				if (eventItem.IsAllDayEvent)
				{
					activity.StartTime = from;
					activity.EndTime = to;
					activity.IsActive = false;
				}
				else
				{
					// Timed events are clamped to from/to.
					activity.StartTime = from > eventItem.Start.ToClockLocalTime() ? from : eventItem.Start.ToClockLocalTime();
					// Example: with from 09:00 and to 17:00, an event from 08:00 to 10:00 becomes
					// 09:00 to 10:00.
					activity.EndTime = to < eventItem.End.ToClockLocalTime() ? to : eventItem.End.ToClockLocalTime();
				}

				activity.Group = group;

				activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, subject);

				activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, subject);

				list.Add(activity);
			}

			return list.ToArray();
		}
	}
}
