// Stand-in server for Microsoft Graph (the calendar routes that the Office 365 calendar part
// calls), the Google Calendar API v3 (the calendar list, the colours and events) and the
// Exchange Web Services FindItem request of the part's legacy path. It serves them from a JSON
// data file, on 127.0.0.1, returns the events that overlap the requested window, pages its lists
// two items at a time, and refuses a request without a bearer token (EWS: Basic credentials).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private const int PageSize = 2;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private readonly JsonNode data;
    private readonly HttpListener listener = new();
    private readonly string prefix;

    /// <summary>Serves the data file's "office365" part under /v1.0/ and /EWS/, and its "google" part under /calendar/v3/.</summary>
    public CalendarServer(string dataFile, int port)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        prefix = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(prefix);
    }

    public string GraphUrl => prefix + "v1.0";

    public string GoogleUrl => prefix + "calendar/v3/";

    public string EwsUrl => prefix + "EWS/Exchange.asmx";

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        });
    }

    public void Dispose() => listener.Close();

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        if (request.Url!.AbsolutePath.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
        {
            AnswerFindItem(context);
            return;
        }
        var (status, body) = (HttpStatusCode.NotFound, (JsonNode?)new JsonObject { ["error"] = "no such route" });
        try
        {
            var authorization = request.Headers["Authorization"];
            // Any non-empty bearer token is accepted here, while the real Graph and Google APIs
            // reject tokens they cannot validate.
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Length <= 7)
                (status, body) = (HttpStatusCode.Unauthorized, new JsonObject { ["error"] = "a bearer token is required" });
            else if (Route(request) is { } answer)
                (status, body) = (HttpStatusCode.OK, answer);
        }
        catch (KeyNotFoundException ex)
        {
            (status, body) = (HttpStatusCode.NotFound, new JsonObject { ["error"] = ex.Message });
        }
        catch (Exception ex)
        {
            (status, body) = (HttpStatusCode.BadRequest, new JsonObject { ["error"] = ex.Message });
        }
        Write(context, status, "application/json", body!.ToJsonString());
    }

    private static void Write(HttpListenerContext context, HttpStatusCode status, string contentType, string text)
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url} -> {(int)status}");
        var bytes = Encoding.UTF8.GetBytes(text);
        context.Response.StatusCode = (int)status;
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// EWS's FindItem with a calendar view: the default calendar's events that overlap the view's
    /// StartDate..EndDate, as CalendarItems with their times in UTC. A request without Basic
    /// credentials is answered with a Basic challenge.
    /// </summary>
    private void AnswerFindItem(HttpListenerContext context)
    {
        // Any Basic credentials are accepted here, whereas a real Exchange server checks them.
        if (context.Request.Headers["Authorization"]?.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) != true)
        {
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
            Write(context, HttpStatusCode.Unauthorized, "text/plain", "Basic credentials are required");
            return;
        }
        var (status, text) = (HttpStatusCode.OK, "");
        try
        {
            var view = XDocument.Load(context.Request.InputStream).Descendants(Messages + "CalendarView").Single();
            var calendar = Office365Calendars().Single(c => (bool?)c["isDefaultCalendar"] == true);
            var items = Events(calendar, (string)view.Attribute("StartDate")!, (string)view.Attribute("EndDate")!, Office365Time)
                .Select(e => new XElement(Types + "CalendarItem",
                    new XElement(Types + "ItemId", new XAttribute("Id", (string)e["id"]!)),
                    new XElement(Types + "Subject", (string?)e["subject"]),
                    e["categories"] is JsonArray categories ? new XElement(Types + "Categories", categories.Select(c => new XElement(Types + "String", (string?)c))) : null,
                    new XElement(Types + "Start", Office365Time(e["start"]!).UtcDateTime),
                    new XElement(Types + "End", Office365Time(e["end"]!).UtcDateTime),
                    new XElement(Types + "IsAllDayEvent", (bool?)e["isAllDay"] ?? false),
                    new XElement(Types + "Location", (string?)e["location"]?["displayName"])));
            text = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Messages + "FindItemResponse",
                new XElement(Messages + "ResponseMessages", new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XElement(Types + "Items", items))))))).ToString(SaveOptions.DisableFormatting);
        }
        catch (Exception ex)
        {
            (status, text) = (HttpStatusCode.BadRequest, ex.Message);
        }
        Write(context, status, "text/xml; charset=utf-8", text);
    }

    private JsonNode? Route(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var query = request.QueryString;
        var skip = int.Parse(query["$skip"] ?? query["pageToken"] ?? "0", CultureInfo.InvariantCulture);
        return path switch
        {
            ["v1.0", "me", "calendars"] => GraphPage(request, Office365Calendars().Select(WithoutEvents), skip),
            ["v1.0", "me", "mailboxSettings", "timeZone"] => new JsonObject { ["value"] = data["office365"]!["timeZone"]!.GetValue<string>() },
            ["v1.0", "me", "calendars", var id, "calendarView"] => GraphPage(request,
                Events(Calendar(Office365Calendars(), id), query["startDateTime"]!, query["endDateTime"]!, Office365Time), skip),
            ["calendar", "v3", "colors"] => data["google"]!["colors"]!.DeepClone(),
            ["calendar", "v3", "users", "me", "calendarList"] => GooglePage("calendar#calendarList", GoogleCalendars().Select(WithoutEvents), skip),
            ["calendar", "v3", "calendars", var id, "events"] => GooglePage("calendar#events",
                Events(Calendar(GoogleCalendars(), id), query["timeMin"]!, query["timeMax"]!, GoogleTime), skip),
            _ => null,
        };
    }

    private IEnumerable<JsonNode> Office365Calendars() => data["office365"]!["calendars"]!.AsArray()!;

    private IEnumerable<JsonNode> GoogleCalendars() => data["google"]!["calendars"]!.AsArray()!;

    /// <summary>The calendar with that id; an unknown id is answered 404, as both APIs do.</summary>
    private static JsonNode Calendar(IEnumerable<JsonNode> calendars, string id) =>
        calendars.SingleOrDefault(c => (string?)c["id"] == id) ?? throw new KeyNotFoundException($"no calendar {id}");

    /// <summary>The calendar without its events.</summary>
    private static JsonNode WithoutEvents(JsonNode calendar)
    {
        var copy = calendar.DeepClone().AsObject();
        copy.Remove("events");
        return copy;
    }

    /// <summary>The calendar's events that end after the window's start and start before its end.</summary>
    private static IEnumerable<JsonNode> Events(JsonNode calendar, string from, string to, Func<JsonNode, DateTimeOffset> time)
    {
        var start = DateTimeOffset.Parse(from, CultureInfo.InvariantCulture);
        var end = DateTimeOffset.Parse(to, CultureInfo.InvariantCulture);
        return (calendar["events"]?.AsArray() ?? [])
            .Where(e => time(e!["end"]!) > start && time(e!["start"]!) < end)
            .Select(e => e!.DeepClone());
    }

    /// <summary>A Graph time: a date and time in the mailbox's time zone.</summary>
    private DateTimeOffset Office365Time(JsonNode time)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(data["office365"]!["timeZone"]!.GetValue<string>());
        var local = DateTime.Parse(time["dateTime"]!.GetValue<string>(), CultureInfo.InvariantCulture);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    /// <summary>A Google time: an RFC 3339 date-time, or for an all-day event a date, taken as UTC.</summary>
    private static DateTimeOffset GoogleTime(JsonNode time) =>
        DateTimeOffset.Parse((string?)time["dateTime"] ?? time["date"]!.GetValue<string>() + "T00:00:00Z", CultureInfo.InvariantCulture);

    private static JsonNode GraphPage(HttpListenerRequest request, IEnumerable<JsonNode> items, int skip)
    {
        var all = items.ToArray();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(PageSize).ToArray()) };
        if (skip + PageSize < all.Length)
        {
            var next = new UriBuilder(request.Url!);
            var query = System.Web.HttpUtility.ParseQueryString(next.Query);
            query["$skip"] = (skip + PageSize).ToString(CultureInfo.InvariantCulture);
            next.Query = query.ToString();
            page["@odata.nextLink"] = next.Uri.ToString();
        }
        return page;
    }

    private static JsonNode GooglePage(string kind, IEnumerable<JsonNode> items, int skip)
    {
        var all = items.ToArray();
        var page = new JsonObject { ["kind"] = kind, ["items"] = new JsonArray(all.Skip(skip).Take(PageSize).ToArray()) };
        if (skip + PageSize < all.Length)
            page["nextPageToken"] = (skip + PageSize).ToString(CultureInfo.InvariantCulture);
        return page;
    }
}
