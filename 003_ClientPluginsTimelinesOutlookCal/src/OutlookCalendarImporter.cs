/*
 * Reads calendar items from Outlook through late-bound COM calls and turns them into Activity
 * objects for a time period, and also lists the calendar folders of the Outlook session. GetEvents
 * first loads the Outlook categories into an OutlookGroups collection. It then takes each
 * requested calendar in turn: it installs that calendar's own default group, filters the
 * calendar's items by date, and maps each kept item to an activity. The activity's group comes
 * either from the item's first category or from a group shared by items with the same subject.
 * GetAllCalendarFolders walks the folder tree through IterateThroughFolders and collects the
 * folders whose default item type is appointments. Every Outlook property and method is reached
 * through CallByName, and the Outlook application object is released in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// The returned array holds activities from all calendars, in list order, and from each
        /// calendar in start order. getNewGroup and getNewActivity supply blank objects that are
        /// filled here, and dayStartShift is used only for the all-day test.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // The variable is declared outside the try so the finally block can release the
            // application object, however it was obtained.
            object outlookApp = null;
            try
            {
                try
                {
                    // Attaching to a running Outlook is tried first. A COMException from either
                    // attempt, for example when no instance is running, falls through to starting
                    // a new instance from the ProgID.
                    try
                    {
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // A FileNotFoundException whose message does not name the ProgID is
                        // rethrown. One that does is logged and the lookup is tried once more, and
                        // a failure on that second attempt is not caught here.
                        if (!ex.Message.Contains("Outlook.Application"))
                            throw;
                        ApplicationLog.WriteError(ex);
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                    // no problem, using CreateInstance instead
                }

                // Session is used only to resolve calendars by id. The MAPI namespace below serves
                // the categories and the default calendar, and both are released after the last
                // calendar.
                var defaultNameSpace = CallByName(outlookApp, "Session", System.Reflection.BindingFlags.GetProperty);

                List<Activity> activities = new List<Activity>();

                // Holds one group per Outlook category, plus the default group of whichever
                // calendar is being read.
                OutlookGroups outlookGroups = new OutlookGroups();
                object mapiNamespace = CallByName(outlookApp, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, "MAPI");

                // A COMException while reading categories keeps whatever groups were added so far,
                // and the import goes on. Items whose category is then unknown fall back to the
                // calendar's default group.
                try
                {
                    IEnumerable categories = (IEnumerable)CallByName(mapiNamespace, "Categories", System.Reflection.BindingFlags.GetProperty);
                    foreach (object outlookCategory in categories)
                    {
                        Group group = getNewGroup();

                        // The category name becomes DisplayName, DisplayKey and SourceId, and
                        // GetGroup later matches an item's category text against DisplayName.
                        group.DisplayName = CallByName(outlookCategory, "Name", System.Reflection.BindingFlags.GetProperty).ToString();
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)CallByName(outlookCategory, "Color", System.Reflection.BindingFlags.GetProperty));
                        group.DisplayKey = group.DisplayName;
                        group.SourceId = group.DisplayName;
                        outlookGroups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // The filter keeps events that end after "from" and start by "to", so events begun
                // earlier are kept too; dates use the current culture's short "g" format. Every event
                // is checked again against the period below.
                string dateFilter = "[End] > '" + from.ToString("g") + "' AND [Start] <= '" + to.ToString("g") + "'";

                foreach (OutlookCalendar outlookCalendar in outlookCalendars)
                {
                    object calendarFolderToAccess;
                    // A calendar with no id stands for the user's default calendar folder.
                    if (outlookCalendar.OutlookCalendarId == null)
                        calendarFolderToAccess = CallByName(mapiNamespace, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, 9); // olFolderCalendar
                    else
                        calendarFolderToAccess = CallByName(defaultNameSpace, "GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    
                    object items = CallByName(calendarFolderToAccess, "Items", System.Reflection.BindingFlags.InvokeMethod);

                    // A fresh default group is made for each calendar and replaces the previous
                    // one in outlookGroups. Items with no matching category therefore land in
                    // their own calendar's group, whose SourceId is the calendar id, or null for
                    // the default calendar.
                    Group defaultGroup = getNewGroup();
                    defaultGroup.Color = outlookCalendar.Color;
                    defaultGroup.DisplayName = outlookCalendar.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
                    outlookGroups.SetDefaultGroup(defaultGroup);

                    // Sorting by Start and setting IncludeRecurrences both happen before Restrict,
                    // so the restricted set yields single occurrences of recurring appointments in
                    // start order.
                    CallByName(items, "Sort", System.Reflection.BindingFlags.InvokeMethod, "[Start]", false);
                    CallByName(items, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, true);

                    object restrictedItems = CallByName(items, "Restrict", System.Reflection.BindingFlags.InvokeMethod, dateFilter);
                    // Items are walked with GetFirst and GetNext until null is returned.
                    object item = CallByName(restrictedItems, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
                    // Keyed on the lower-cased subject, so "Standup" and "standup" share the first
                    // group made. The dictionary is new for each calendar, so the same subject in
                    // two calendars gets two groups.
                    var groups = new Dictionary<string, Group>();
                    while (item != null)
                    {
                        DateTime eventStartTime = (DateTime)CallByName(item, "Start", System.Reflection.BindingFlags.GetProperty);
                        DateTime eventEndTime = (DateTime)CallByName(item, "End", System.Reflection.BindingFlags.GetProperty);
                        bool allDayEvent = (bool)CallByName(item, "AllDayEvent", System.Reflection.BindingFlags.GetProperty);
                        
                        // Example with from 09:00 and to 17:00: a timed event from 08:00 to 10:00
                        // passes and is clipped to 09:00–10:00 below. An event from 12:00 to 12:00
                        // fails the length test, and one from 17:30 to 18:00 fails the start test.
                        if (
                            (
                              // All day events are handled separately
                              !allDayEvent && 
                              // Not after the period
                              eventStartTime <= to && 
                              // Not before the period
                              eventEndTime >= from && 
                              // 0-length, nothing to see
                              eventStartTime < eventEndTime
                            ) ||
                            // All day events that start on or before the shifted start day
                            (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(eventStartTime) <= from.AsStartDate(dayStartShift))
                           )
                        {
                            string subject = CallByName(item, "Subject", System.Reflection.BindingFlags.GetProperty).ToString();
                            string responseStatus = CallByName(item, "MeetingStatus", System.Reflection.BindingFlags.GetProperty).ToString();
                            string location = CallByName(item, "Location", System.Reflection.BindingFlags.GetProperty).ToString();
                            string entryId = CallByName(item, "EntryID", System.Reflection.BindingFlags.GetProperty).ToString();
                            string description = CallByName(item, "Body", System.Reflection.BindingFlags.GetProperty).ToString();
                            Activity activity = getNewActivity();
                            activity.SourceId = entryId;

                            // Subject "Review" with location "Room 2" gives "Review [Room 2]". An
                            // empty location leaves just "Review".
                            activity.DisplayName = subject + (!String.IsNullOrEmpty(location) ? " [" + location + "]" : "");

                            string olCategories = CallByName(item, "Categories", System.Reflection.BindingFlags.GetProperty).ToString();
                            // With categories on, only the item's first category picks the group.
                            // Otherwise the group is the per-subject one, coloured by
                            // RandomColorGenerator from the subject text.
                            if (useCategories)
                                activity.Group = outlookGroups.GetGroup(olCategories);
                            else
                            {
                                if (!groups.ContainsKey(subject.ToLower()))
                                {
                                    Group group = getNewGroup();
                                    group.DisplayName = subject;
                                    group.DisplayKey = group.DisplayName;
                                    group.Color = RandomColorGenerator.GetRandomColor(subject);
                                    group.SourceId = subject;
                                    groups.Add(subject.ToLower(), group);
                                }
                                activity.Group = groups[subject.ToLower()];
                            }

                            // When both parts are present the text is "Location: " + location, a
                            // newline and the body. With one part only that part is kept, and with
                            // neither the result is empty.
                            activity.TooltipDescription = (!String.IsNullOrEmpty(location) || !String.IsNullOrEmpty(description)) ?
                                              (!string.IsNullOrEmpty(location) ?
                                              (!string.IsNullOrEmpty(description) ? "Location: " + location + Environment.NewLine + description : "Location: " + location) :
                                              description) :
                                              string.Empty;
                            // DetailsDescription must be built before the next line overwrites
                            // TooltipDescription; otherwise it would receive the already formatted
                            // tooltip instead of the raw location and body text.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activity.TooltipDescription);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activity.TooltipDescription);
                            // All-day items cover the whole requested period and are marked
                            // inactive. Timed items are clamped to the period, so an event from
                            // 16:00 to 19:00 with to at 17:00 ends at 17:00.
                            if (allDayEvent)
                            {
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                                
                            } else
                            {
                                activity.StartTime = from > eventStartTime ? from : eventStartTime;
                                activity.EndTime = to < eventEndTime ? to : eventEndTime;
                            }
                                    
                            activities.Add(activity);

                        }

                        // Each item is released whether it was kept or skipped, before the next
                        // one is fetched.
                        Marshal.ReleaseComObject(item);

                        item = CallByName(restrictedItems, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                    }

                    // The per-calendar objects are released before the next calendar opens its own
                    // folder and items.
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(calendarFolderToAccess);
                }
                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(defaultNameSpace);

                return activities.ToArray();
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Unlike GetEvents, this never attaches to a running instance and always creates one. It
        /// throws InvalidOperationException when the Outlook ProgID is not registered. The walk
        /// starts at the session's top-level folders with an empty path and depth 0.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApp = null;
            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                    throw new InvalidOperationException("Outlook calendar ProgID Outlook.Application does not exist. Is Outlook installed?");
                outlookApp = Activator.CreateInstance(outlookType);
                var defaultNamespace = CallByName(outlookApp, "Session", System.Reflection.BindingFlags.GetProperty);
                var folders = CallByName(defaultNamespace, "Folders", System.Reflection.BindingFlags.GetProperty);
                var calendarFolders = new List<OutlookCalendarFolder>();
                IterateThroughFolders(calendarFolders, "", folders, 0);
                Marshal.ReleaseComObject(defaultNamespace);
                Marshal.ReleaseComObject(folders);
                return calendarFolders;
            } finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Adds every appointment folder in the given collection, named by its slash-joined path.
        /// It descends into a folder's subfolders when that folder is a calendar or depth is at
        /// most 1. From the top-level folders (depth 0), a store's child "Inbox" is read at depth 1
        /// and still descended into. "Inbox/Projects" is read at depth 2 and is not descended into
        /// unless it is a calendar itself.
        /// </summary>
        private static void IterateThroughFolders(List<OutlookCalendarFolder> calendarFolders, string prefix, object folder, int depth)
        {
            var folderScanningEnumerator = CallByName(folder, "GetFirst", System.Reflection.BindingFlags.InvokeMethod);
            while (folderScanningEnumerator != null)
            {
                // A failure on one folder is logged and that folder is skipped, so the rest of the
                // collection is still walked.
                try
                {
                    var defaultItemType = CallByName(folderScanningEnumerator, "DefaultItemType", System.Reflection.BindingFlags.GetProperty);
                    var folderName = CallByName(folderScanningEnumerator, "Name", System.Reflection.BindingFlags.GetProperty);
                    // 1 is olAppointmentItem
                    if ((int)defaultItemType == 1)
                    {
                        var entryId = CallByName(folderScanningEnumerator, "EntryID", System.Reflection.BindingFlags.GetProperty);
                        calendarFolders.Add(new OutlookCalendarFolder()
                        {
                            Name = String.IsNullOrEmpty(prefix) ? folderName.ToString() : prefix + '/' + (folderName != null ? folderName.ToString() : null),
                            Id = entryId.ToString()
                        });
                    }

                    var subFolders = CallByName(folderScanningEnumerator, "Folders", System.Reflection.BindingFlags.GetProperty);
                    if ((int)defaultItemType == 1 || depth <= 1)
                        IterateThroughFolders(calendarFolders, String.IsNullOrEmpty(prefix) ? folderName.ToString() : prefix + '/' + (folderName != null ? folderName.ToString() : null), subFolders, depth + 1);
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(folderScanningEnumerator);
                    // Advancing inside finally moves the walk to the next sibling even after the
                    // current folder threw.
                    folderScanningEnumerator = CallByName(folder, "GetNext", System.Reflection.BindingFlags.InvokeMethod);
                }
            }
        }

        // Helper function to call COM methods dynamically
        private static object CallByName(object obj, string memberName, System.Reflection.BindingFlags bindingFlags, params object[] args)
        {
            // The binding flags choose between a property get, a property set and a method call.
            // Arguments go positionally, so the IncludeRecurrences setter takes the new value as
            // its only argument.
            return obj.GetType().InvokeMember(memberName, bindingFlags, null, obj, args);
        }
    }
}
