/*
 * Tests the Brave plugin's address-bar reading on automation trees that each test registers under
 * its own process id. AutomationPath walks the tree one step at a time, and each step picks a
 * child by control type and, when the step gives a name, by that name. The tests also check that a
 * failed walk is logged only when logError is set, how ParseUrl turns typed text into an http or
 * https address, and how far the retriever from the plugin's service configuration gets on a
 * registered tree.
 */
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Plugins.Brave;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Tests;

public class BraveTests
{
    /// <summary>
    /// Builds pane &gt; toolbar &gt; (search group, address group &gt; bar). The "search" group
    /// comes first, so the "address" step must match by name and not just by type. barType lets a
    /// test put a non-Edit control where the last step expects an Edit.
    /// </summary>
    private static AutomationElement Window(string addressBarText, ControlType barType) =>
        new(ControlType.Pane, "window", null,
            new AutomationElement(ControlType.ToolBar, "tools", null,
                new AutomationElement(ControlType.Group, "search", null),
                new AutomationElement(ControlType.Group, "address", null,
                    new AutomationElement(barType, "bar", addressBarText))));

    /// <summary>
    /// The four steps that lead from the window pane to the Edit bar. Only the third step names its
    /// target.
    /// </summary>
    private static readonly AutomationStep[] Steps =
        [new(ControlType.Pane, null), new(ControlType.ToolBar, null), new(ControlType.Group, "address"), new(ControlType.Edit, null)];

    /// <summary>
    /// Counts only Error-level entries, so a test can tell whether a failed walk was logged.
    /// </summary>
    private sealed class ErrorCount : ILogger
    {
        public int Errors;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Error)
                Errors++;
        }
    }

    [Fact]
    public void A_path_follows_children_by_control_type_and_name()
    {
        // Registrations are keyed by process id, so each test uses its own id (101, 102, 103) and
        // keeps its tree apart from the other tests' trees.
        AutomationElement.Register(101, Window("example.org/a", ControlType.Edit));
        var logger = new ErrorCount();
        var path = new AutomationPath(Steps, logger, logError: true);

        Assert.True(path.TestPath(101));
        Assert.Equal("example.org/a", path.GetTextValue(101));
        Assert.Equal(0, logger.Errors);
    }

    [Fact]
    public void A_missing_step_or_a_wrong_control_type_gives_no_value_and_is_logged_only_when_asked()
    {
        // The bar is a Group here, so the final Edit step finds nothing.
        AutomationElement.Register(102, Window("example.org/a", ControlType.Group));
        var logged = new ErrorCount();
        var quiet = new ErrorCount();

        // With logError true, this failed lookup is the single error counted at the end.
        Assert.Null(new AutomationPath(Steps, logged, logError: true).GetTextValue(102));
        // One step deeper than the tree goes. Like the unknown id 999 below, it fails without
        // logging, because logError is false.
        Assert.False(new AutomationPath([.. Steps, new(ControlType.Edit, null)], quiet, logError: false).TestPath(102));
        Assert.False(new AutomationPath(Steps, quiet, logError: false).TestPath(999));
        Assert.Equal(1, logged.Errors);
        Assert.Equal(0, quiet.Errors);
    }

    /// <summary>
    /// Text with an http or https scheme is kept as given, including localhost with a port and
    /// single-label hosts. Bare text with a dot gets https. Text with a space, a single word,
    /// another scheme or an empty string gives null.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/a?b=1", "https://example.org/a?b=1")]
    [InlineData("example.org/path", "https://example.org/path")]
    [InlineData("http://localhost:8080/", "http://localhost:8080/")]
    [InlineData("http://intranet/x", "http://intranet/x")]
    [InlineData("search words", null)]
    [InlineData("word", null)]
    [InlineData("ftp://example.org/file", null)]
    [InlineData("", null)]
    public void The_address_bar_text_becomes_an_http_address(string text, string? expected)
    {
        Assert.Equal(expected, BraveHelpers.ParseUrl(text)?.ToString());
    }

    [Fact]
    public void The_registered_retriever_reads_the_address_bar_and_stops_at_the_hidden_strings()
    {
        // Seven nested elements with no names, ending in an Edit that holds the address text.
        AutomationElement.Register(103, new AutomationElement(ControlType.Pane, null, null,
            new AutomationElement(ControlType.Pane, null, null,
                new AutomationElement(ControlType.Pane, null, null,
                    new AutomationElement(ControlType.Pane, null, null,
                        new AutomationElement(ControlType.ToolBar, null, null,
                            new AutomationElement(ControlType.Group, null, null,
                                new AutomationElement(ControlType.Edit, null, "example.org/a"))))))));
        var retreiver = Parts.Configure(new BravePluginServiceConfigurator(), services => services.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance))
            .GetRequiredService<IAutomationDocumentRetreiver>();

        // Process 104 has no registered tree, so no document is returned.
        Assert.Null(retreiver.GetDocumentFromProcess(104));
        // For process 103 the read gets further and ends in a TypeInitializationException whose
        // inner exception is a NotSupportedException, which the test asserts.
        var stop = Assert.Throws<TypeInitializationException>(() => retreiver.GetDocumentFromProcess(103));
        Assert.IsType<NotSupportedException>(stop.InnerException);
    }
}
