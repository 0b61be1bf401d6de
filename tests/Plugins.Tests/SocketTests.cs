/*
 * Tests push JSON messages through a WebSocket client to the socket server on the extension port,
 * then read back what the document retriever and application status provider report for a process.
 * All tests share one lazily built service provider, so state written by one test stays visible to
 * the others, and each test keeps to its own process ids or names. Send connects, pauses, sends
 * and then polls a condition from the caller, because the message is handled on the server side
 * after Send returns control to the client.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using WebSocketSharp;

namespace Plugins.Tests;

public class SocketTests
{
    // One part a process: its server holds the extension's port and the caches are static.
    private static readonly Lazy<ServiceProvider> Provider = new(() => Parts.Configure(new SocketPluginServiceConfigurator()));

    private static IDocumentRetreiver Retreiver => Provider.Value.GetRequiredService<IDocumentRetreiver>();

    private static IApplicationStatusProvider StatusProvider => Provider.Value.GetRequiredService<IApplicationStatusProvider>();

    private static void Send(string json, Func<bool> arrived)
    {
        // Forces the lazy provider to build and resolve the retriever before connecting, so
        // whatever that resolution sets up is in place when the first message arrives.
        _ = Retreiver;
        using var client = new WebSocket($"ws://127.0.0.1:{DocumentSocketServer.ExtensionPort}/");
        client.Connect();
        Assert.Equal(WebSocketState.Open, client.ReadyState);
        // The library's server drops a connection whose first message arrives while it is still
        // opening the session (it uses Delegate.BeginInvoke, which .NET does not support).
        Thread.Sleep(100);
        client.Send(json);
        // Polls up to 100 times at 20 ms, about two seconds; if the condition never holds it
        // returns quietly and the caller's assertions fail instead.
        for (var i = 0; i < 100 && !arrived(); i++)
            Thread.Sleep(20);
    }

    private static DocumentInfo Get(string processName, int processId)
    {
        // The window title here is fixed; the title asserted later comes from the message, not
        // from this call.
        return Retreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = "T" });
    }

    [Fact]
    public void A_url_sent_by_the_extension_becomes_the_document_and_private_status_of_the_process()
    {
        Send("""{"processName":"firefox","processId":4711,"title":"Page","isPrivate":true,"url":"https://example.org/a?b=1"}""",
            () => Get("other", 4711) != null);

        var document = Get("other", 4711);
        Assert.Equal("https://example.org/a?b=1", document.DocumentName);
        Assert.Equal("example.org", document.DocumentGroupName);
        Assert.Equal(DocumentTypes.URL, document.DocumentType);
        Assert.Equal("Page", document.Title);
        Assert.Equal(ApplicationStatus.Private, StatusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "other", ProcessId = 4711 }, 0));
    }

    [Fact]
    public void A_message_without_process_id_is_found_by_the_mapped_process_name()
    {
        Send("""{"processName":"Chrome","title":"T","isPrivate":false,"documentType":"FILE","document":"/home/u/report.pdf"}""",
            () => Get("msedge", 1) != null);

        var document = Get("msedge", 1);
        // The sent path comes back as a file URI, with the bare file name as its group.
        Assert.Equal("file:///home/u/report.pdf", document.DocumentName);
        Assert.Equal("report.pdf", document.DocumentGroupName);
        // A different browser name and id still report an open document from the same message.
        Assert.Equal(ApplicationStatus.OpenDocument, StatusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "brave", ProcessId = 2 }, 0));
    }

    [Fact]
    public void Another_document_type_keeps_its_name_as_group_unless_the_message_names_one()
    {
        Send("""{"processName":"vivaldi","processId":81,"title":"T","documentType":"TICKET","document":"ABC-1"}""", () => Get("x", 81) != null);
        Send("""{"processName":"vivaldi","processId":82,"title":"T","documentType":"TICKET","document":"ABC-2","documentGroup":"Board"}""", () => Get("x", 82) != null);

        // Without a documentGroup the group equals the document name, so ABC-1 appears as both.
        Assert.Equal(("ABC-1", "ABC-1", "TICKET"), (Get("x", 81).DocumentName, Get("x", 81).DocumentGroupName, Get("x", 81).DocumentType));
        Assert.Equal("Board", Get("x", 82).DocumentGroupName);
    }

    [Fact]
    public void An_unknown_process_gives_no_document_and_no_status()
    {
        // Nothing was ever sent for this name and id, so both lookups give null.
        Assert.Null(Get("unknown-process", 999999));
        Assert.Null(StatusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "unknown-process", ProcessId = 999999 }, 0));
    }
}
