/*
 * Reads Office 365 calendars, their items and the mailbox time zone setting through DataAccessApi,
 * passing it the access token held in a shared Office365Credentials object. Each public method
 * first renews that token when it has less than ten minutes of validity left. If no serialized
 * token cache exists, renewal runs a full authentication; otherwise it runs a silent refresh. When
 * a timeline is supplied, the renewed token, expiry and cache are copied onto it and saved through
 * TimelinesMessageClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// The token is read from this object after each renewal step, so every DataAccessApi call
        /// uses whatever the authentication left here.
        /// </summary>
        private readonly Office365Credentials credentials;
        private readonly ManicTime.Office365Calendar.DataAccessApi dataAccessApi;
        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            ManicTime.Office365Calendar.DataAccessApi dataAccessApi)
        {
            this.credentials = globCredentials;
            this.authentication = authentication;
            this.dataAccessApi = dataAccessApi;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        /// <summary>
        /// Yields one CalendarWithItems per chosen calendar. With no timeline, or an empty
        /// SelectedCalendars, only calendars flagged IsDefault are used. Otherwise calendars are
        /// matched by Id, so selected ids the server no longer returns are skipped without error.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            await this.EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);

            var calendars = await this.dataAccessApi.GetCalendars(this.credentials.AccessToken).ConfigureAwait(false);

            var selectedCalendarIds = timeline?.SelectedCalendars;
            var filteredCalendars = EnumerableHelper.IsNullOrEmpty(selectedCalendarIds)
                ? calendars.Where(c => c.IsDefault).ToList()
                : calendars.Where(c => selectedCalendarIds.Contains(c.Id)).ToList();

            foreach (var calendar in filteredCalendars)
            {
                // All items of a calendar are buffered into an array before that calendar is
                // yielded. The token is not rechecked between calendars.
                var calendarItems = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(calendar, calendarItems);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime itemsFrom, DateTime itemsTo)
            {
                await foreach (var item in this.dataAccessApi.GetCalendarItemsForCalendar(this.credentials.AccessToken, calendarId, itemsFrom, itemsTo).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await this.EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);
            return await this.dataAccessApi.GetCalendars(this.credentials.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes no timeline, so a renewed token is kept only in the credentials and is not saved
        /// to any timeline. Calendars without a color get Office365DefaultCalendarColor, and every
        /// item starts unchecked.
        /// </summary>
        public async Task<Office365CalendarViewModelItem[]?> GetCalendarViewModelItems()
        {
            var calendars = await this.GetCalendars().ConfigureAwait(false);

            return calendars.Select(x => new Office365CalendarViewModelItem
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(string.IsNullOrEmpty(x.Color) ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(x.Color))
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await this.EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);
            return await this.dataAccessApi.GetCalendarTimeZoneSetting(this.credentials.AccessToken).ConfigureAwait(false);
        }

        private async Task EnsureAuthenticatedAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
        {
            var renewalMargin = TimeSpan.FromMinutes(10); // renew if less than 10min time left
            // Example: if ValidUntilUtc is 12:05 and the time is now 12:00, then 12:05 < 12:10, so
            // renewal runs even though the token has not yet expired.
            if (this.credentials.ValidUntilUtc < (DateTime.UtcNow.Add(renewalMargin)))
            {
                if (this.credentials.SerializedTokenCache is null)
                {
                    await this.authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await this.authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }
                // The timeline is updated only when a renewal actually happened.
                if (timeline != null)
                {
                    this.UpdateTimeline(timeline);
                }
            }
        }

        private void UpdateTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = this.credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
            // Each character of the serialized cache is stored as its integer code.
            timeline.SerializedTokenCache = this.credentials.SerializedTokenCache!.Select(c => (int)c).ToArray();
            timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;

            // Waits synchronously for the save to finish. The returned Timestamp is copied back so
            // the caller's timeline object carries the stored version's timestamp.
            var updatedTimeline = this.timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = updatedTimeline.Timestamp;
        }
    }
}
