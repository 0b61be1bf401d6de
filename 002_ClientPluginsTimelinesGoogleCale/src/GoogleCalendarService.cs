/*
 * Gives a timeline read-only access to Google Calendar. It gets OAuth credentials for each
 * timeline key, using a token store on disk, and then builds a CalendarService to fetch the user's
 * calendar list or events. Each public fetch builds a new service through GetCalendarApiService,
 * which calls GetCredentialsAsync. Before fetching events, the API's color definitions are loaded
 * into CalendarColors. That shared state is reused by all later calls and passed along with each
 * events request.
 */
using System.ComponentModel;
using System.Collections;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using System.Threading;
using System;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.GoogleCalendar;
using Google.Apis.Calendar.v3.Data;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarService
  {
    /// <summary>
    /// Token store rooted at keyPath; every authorization uses it, so a timeline key that was
    /// authorized before can load its saved token.
    /// </summary>
    private FileDataStore _fileDataStore;

    private const string _clientSecret = "YOUR_CLIENT_SECRET";

    private const string _clientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// Set lazily by GetCalendarEvents and never cleared, so later calls reuse these colors even
    /// when they use a different timeline key.
    /// </summary>
    public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

    public GoogleCalendarService(string keyPath)
    {
      _fileDataStore = new FileDataStore(keyPath, true);
    }

    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
      UserCredential credential;

      try
      {
        var secrets = new ClientSecrets
        {
          ClientId = _clientId,
          ClientSecret = _clientSecret
        };
          
        // Only the read-only calendar scope is requested.
        var scopes = new[] { CalendarService.Scope.CalendarReadonly };
        credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
          secrets,
          scopes,
          timelineKey,
          cancellationToken,
          _fileDataStore
        ).ConfigureAwait(false);
      }
      catch (ArgumentException)
      {
        // Only ArgumentException is turned into this generic exception, and the caught exception's
        // message is not kept; other failures pass through unchanged.
        throw new Exception("GOOGLE_AUTH_AUTH_FAIL");
      }
      return credential;
    }

    private async Task GetApiColors(string timelineKey)
    {
      var calService = await GetCalendarApiService(timelineKey).ConfigureAwait(false);
      CalendarColors = await GoogleApiService.GetColorsAsync(calService);
    }
     
    public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
      // Checks only for null, so a dictionary that was fetched but is empty does not trigger a
      // refetch.
      if (CalendarColors == null)
      {
        await GetApiColors(timelineKey);
      }
    
      var service = await GetCalendarApiService(timelineKey).ConfigureAwait(false);

      var calendarEvents = await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
      return calendarEvents;
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
      var service = await GetCalendarApiService(timelineKey).ConfigureAwait(false);
      var calendarListEntries = await GoogleApiService.GetCalendarListAsync(service);


      // Each entry becomes an unchecked item; an empty calendar list gives an empty array.
      var calendarListItems = calendarListEntries.Items.Select(GetCalendarListItem);
      return calendarListItems.ToArray();
    }
    private async Task<CalendarService> GetCalendarApiService(string timelineKey)
    {
      // Passing CancellationToken.None means this authorization cannot be cancelled by callers.
      var credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None);
      var calService = new CalendarService(new BaseClientService.Initializer
      {
        HttpClientInitializer = credentials,
        ApplicationName = "ManicTime"
      });
      return calService;
    }

    private GoogleCalendarListItem GetCalendarListItem(CalendarListEntry calEntry)
    {
      var item = new GoogleCalendarListItem
      {
        IsChecked = false,
        Summary = calEntry.Summary,
        Id = calEntry.Id,
        Description = calEntry.Description,
        BackgroundColor = new System.Windows.Media.SolidColorBrush(GetColor(ColorHelper.ToArgb(calEntry.BackgroundColor)))
      };

      return item;
    }


    private System.Windows.Media.Color GetColor(int argb)
    {
      // Copies the four channels across, so 0xFF3366CC gives A=255, R=51, G=102, B=204.
      var drawingColor = System.Drawing.Color.FromArgb(argb);
      return System.Windows.Media.Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
    }

  }

}
