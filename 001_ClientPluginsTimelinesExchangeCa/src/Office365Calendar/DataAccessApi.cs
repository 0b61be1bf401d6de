/*
 * Reads the signed-in user's calendars, a calendar's events in a time window, and the mailbox time
 * zone from Microsoft Graph, using plain HTTP GETs that carry a bearer token. Both list readers go
 * through GetPages, which keeps requesting @odata.nextLink until a page has none. Every request
 * goes through GetJson, which throws on a non-success status, so a caller never gets a partial
 * page. GetCalendarItemsForCalendar first reads the time zone, then sends it in a Prefer header
 * with every page request. One HttpClient per instance is shared by all of these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads the user's calendars, their events and the mailbox time zone from Microsoft Graph's
    /// REST API with the user's bearer token.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>
        /// Graph's address; the OFFICE365_GRAPH_URL environment variable points it elsewhere.
        /// </summary>
        private static readonly string BaseUrl = (Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        /// <summary>
        /// Case-insensitive matching lets Graph's camelCase names such as "subject" or "isAllDay"
        /// bind to the PascalCase properties of CalendarItem.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// One client per instance, reused for every request this class makes.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Gathers every page into one array. A calendar without "id" or "name" makes GetProperty
        /// throw KeyNotFoundException. A missing or empty hexColor gives a null Color, and a
        /// missing isDefaultCalendar gives false.
        /// </summary>
        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var calendars = new List<Office365CalendarData>();
            await foreach (var calendar in this.GetPages(accessToken, BaseUrl + "/me/calendars", null).ConfigureAwait(false))
            {
                calendars.Add(new Office365CalendarData
                {
                    Id = calendar.GetProperty("id").GetString(),
                    Name = calendar.GetProperty("name").GetString(),
                    Color = calendar.TryGetProperty("hexColor", out var hexColor) && !string.IsNullOrEmpty(hexColor.GetString()) ? hexColor.GetString() : null,
                    IsDefault = calendar.TryGetProperty("isDefaultCalendar", out var isDefault) && isDefault.GetBoolean()
                });
            }

            return calendars.ToArray();
        }

        /// <summary>
        /// The calendar's events that overlap the window, recurring ones as occurrences, with their
        /// times in the mailbox's time zone; follows the next-page links.
        /// </summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            // The time zone is read again on every call, so each enumeration costs one extra
            // request before its first page.
            var timeZone = await this.GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            // Both times carry a UTC offset such as "+01:00", and escaping keeps the '+' from
            // turning into a space in the query. Escaping the id also keeps it a single path
            // segment, whatever characters it holds.
            var url = $"{BaseUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                      $"?startDateTime={Uri.EscapeDataString(FormatTime(from))}&endDateTime={Uri.EscapeDataString(FormatTime(to))}";
            // Graph's outlook.timezone preference asks for start and end times in that zone, and
            // GetPages repeats the header on every next-page request.
            await foreach (var item in this.GetPages(accessToken, url, $"outlook.timezone=\"{timeZone.TimeZone}\"").ConfigureAwait(false))
            {
                // A property missing from the JSON is left null or default on the CalendarItem.
                yield return item.Deserialize<CalendarItem>(JsonOptions);
            }
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            // The string is copied out with GetString before the document is disposed, so the
            // result outlives it.
            using var document = await this.GetJson(accessToken, BaseUrl + "/me/mailboxSettings/timeZone", null).ConfigureAwait(false);
            return new Office365TimeZone { TimeZone = document.RootElement.GetProperty("value").GetString() };
        }

        /// <summary>
        /// DateTimeOffset takes the machine's local offset for a Local or Unspecified time and
        /// +00:00 for a Utc one; 9:00 local on a UTC+01:00 machine gives "...T09:00:00+01:00".
        /// </summary>
        private static string FormatTime(DateTime time)
        {
            return new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The prefer value is passed unchanged to every page; the loop ends once a page has no
        /// next link.
        /// </summary>
        private async IAsyncEnumerable<JsonElement> GetPages(string accessToken, string url, string prefer)
        {
            while (url != null)
            {
                using var document = await this.GetJson(accessToken, url, prefer).ConfigureAwait(false);
                foreach (var element in document.RootElement.GetProperty("value").EnumerateArray())
                {
                    // Clone is needed because the page's JsonDocument is disposed at the end of
                    // each loop pass, and an element that is not cloned would point into freed
                    // memory.
                    yield return element.Clone();
                }

                // The next link is a full URL, query included, so it is requested as it is; a JSON
                // null there also ends the loop.
                url = document.RootElement.TryGetProperty("@odata.nextLink", out var nextLink) ? nextLink.GetString() : null;
            }
        }

        /// <summary>
        /// The caller owns the returned JsonDocument and must dispose it.
        /// </summary>
        private async Task<JsonDocument> GetJson(string accessToken, string url, string prefer)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (prefer != null)
            {
                // Added without validation, so the typed header parser does not check the quoted
                // value.
                request.Headers.TryAddWithoutValidation("Prefer", prefer);
            }

            using var response = await this.httpClient.SendAsync(request).ConfigureAwait(false);
            // A non-2xx status throws HttpRequestException here, before the body is read.
            response.EnsureSuccessStatusCode();
            // The whole body is read into a string first, then parsed.
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
