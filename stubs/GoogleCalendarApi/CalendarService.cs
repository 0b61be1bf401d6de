// Stand-in for Google.Apis.Calendar.v3, the generated Google Calendar API client: only the calls
// that the Google calendar part makes (the calendar list, the colours and events), built on the
// served Google.Apis core as a generated client is, so that requests go over HTTP with the user's
// credential. The GOOGLE_CALENDAR_URL environment variable points it at another server.
using System.Globalization;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        /// <summary>
        /// Only the read-only scope is defined; the generated Scope class also has Calendar, the
        /// full-access scope, and others.
        /// </summary>
        public class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        /// <summary>
        /// This is the only constructor; the generated service also has a parameterless one that
        /// uses a default initializer.
        /// </summary>
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public override IList<string> Features => new string[0];

        public override string Name => "calendar";

        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public virtual CalendarListResource CalendarList { get; }

        public virtual ColorsResource Colors { get; }

        public virtual EventsResource Events { get; }
    }

    /// <summary>
    /// Declares none of the standard parameters that the generated base request adds (alt, fields,
    /// key, prettyPrint, quotaUser and the rest), so each request carries only its own parameters.
    /// </summary>
    public abstract class CalendarBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarBaseServiceRequest(IClientService service) : base(service)
        {
        }

        public override string HttpMethod => "GET";
    }

    public class CalendarListResource(IClientService service)
    {
        public virtual ListRequest List() => new(service);

        /// <summary>
        /// Only pageToken is offered; the generated request's maxResults, minAccessRole,
        /// showDeleted, showHidden and syncToken are absent.
        /// </summary>
        public class ListRequest : CalendarBaseServiceRequest<Data.CalendarList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string RestPath => "users/me/calendarList";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", IsRequired = false, ParameterType = "query" });
            }
        }
    }

    public class ColorsResource(IClientService service)
    {
        public virtual GetRequest Get() => new(service);

        public class GetRequest : CalendarBaseServiceRequest<Data.Colors>
        {
            public GetRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            public override string MethodName => "get";

            public override string RestPath => "colors";
        }
    }

    public class EventsResource(IClientService service)
    {
        public virtual ListRequest List(string calendarId) => new(service, calendarId);

        /// <summary>
        /// Only calendarId, timeMin, timeMax, singleEvents and pageToken are offered; the generated
        /// request's maxResults, orderBy, q, showDeleted, timeZone and other parameters are absent.
        /// </summary>
        public class ListRequest : CalendarBaseServiceRequest<Data.Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service)
            {
                CalendarId = calendarId;
                InitParameters();
            }

            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; }

            public virtual DateTimeOffset? TimeMin { get; set; }

            public virtual DateTimeOffset? TimeMax { get; set; }

            /// <summary>Lower bound (exclusive) of the events' end times, as RFC 3339.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw => TimeMin?.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

            /// <summary>Upper bound (exclusive) of the events' start times, as RFC 3339.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw => TimeMax?.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

            /// <summary>Whether recurring events come as their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";

            public override string RestPath => "calendars/{calendarId}/events";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("calendarId", new Parameter { Name = "calendarId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("timeMin", new Parameter { Name = "timeMin", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("timeMax", new Parameter { Name = "timeMax", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("singleEvents", new Parameter { Name = "singleEvents", IsRequired = false, ParameterType = "query" });
                RequestParameters.Add("pageToken", new Parameter { Name = "pageToken", IsRequired = false, ParameterType = "query" });
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    using Google.Apis.Requests;
    using Newtonsoft.Json;

    public class CalendarList : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }

    public class CalendarListEntry : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        /// <summary>"#rrggbb".</summary>
        [JsonProperty("backgroundColor")]
        public virtual string BackgroundColor { get; set; }

        /// <summary>The calendar's colour in <see cref="Colors.Calendar"/>.</summary>
        [JsonProperty("colorId")]
        public virtual string ColorId { get; set; }

        public virtual string ETag { get; set; }
    }

    public class Colors : IDirectResponseSchema
    {
        [JsonProperty("calendar")]
        public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }

        public virtual string ETag { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")]
        public virtual string Background { get; set; }
    }

    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>A timed event's RFC 3339 date-time, or an all-day event's date (yyyy-mm-dd).</summary>
    public class EventDateTime
    {
        /// <summary>
        /// The class has no TimeZone property, unlike the generated one, so an event's named time
        /// zone in the response is not read.
        /// </summary>
        [JsonProperty("dateTime")]
        public virtual string DateTimeRaw { get; set; }

        [JsonProperty("date")]
        public virtual string Date { get; set; }
    }
}
