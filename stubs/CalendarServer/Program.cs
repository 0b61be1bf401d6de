// Starts the stand-in calendar server: dotnet run --project stubs/CalendarServer -- <data.json> [port]
using CalendarServer;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: CalendarServer <data.json> [port]");
    return 2;
}

using var server = new CalendarServer.CalendarServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8642);
server.Start();
Console.WriteLine($"OFFICE365_GRAPH_URL={server.GraphUrl}");
Console.WriteLine($"GOOGLE_CALENDAR_URL={server.GoogleUrl}");
Console.WriteLine($"EXCHANGE_EWS_URL={server.EwsUrl}");
Console.WriteLine("Serving until stopped (Ctrl+C).");
Thread.Sleep(Timeout.Infinite);
return 0;
