namespace Plugins.Tests;

/// <summary>The stand-in calendar server with the tests' data, started once; the parts read its address from the environment.</summary>
internal static class CalendarServers
{
    private static readonly Lazy<CalendarServer.CalendarServer> Server = new(() =>
    {
        var server = new CalendarServer.CalendarServer(Path.Combine(AppContext.BaseDirectory, "Data", "calendars.json"), 8643);
        server.Start();
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", server.GraphUrl);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", server.GoogleUrl);
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", server.EwsUrl);
        return server;
    });

    public static void EnsureStarted() => _ = Server.Value;
}
