using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.Brave;

public class Brave92Automation : IAutomationDocumentRetreiver
{
    private readonly AutomationPath path;

    private readonly ILogger<Brave92Automation> logger;

    public Brave92Automation(ILoggerFactory loggerFactory)
    {
        logger = loggerFactory.CreateLogger<Brave92Automation>();
        path = new AutomationPath([
                // Root
                new(ControlType.Pane, null),
                // Main content
                new(ControlType.Pane, null), // Pane - main content
                new(ControlType.Pane, null), // Pane - main content / Chrome_WidgetWin_1 / Chrome Legacy Window
                new(ControlType.Pane, null), // Pane - main content / Chrome_WidgetWin_1 / Chrome Legacy Window / Chrome_RenderWigetHostHWND
                new(ControlType.ToolBar, null),
                // Search Container
                new(ControlType.Group, null),
                // Value
                new(ControlType.Edit, null),
            ],
            logger: logger, logError: true);
    }

    public bool TestRules(nint windowHandle)
    {
        logger.LogDebug(StringResources.GetString(28297));
        return path.TestPath(windowHandle);
    }

    /// <inheritdoc />
    public DocumentInfo? GetDocumentFromProcess(nint windowHandle)
    {
        var url = BraveHelpers.ParseUrl(path.GetTextValue(windowHandle));
        if (url != null)
        {
            return new DocumentInfo
            {
                DocumentGroupName = url.Host,
                DocumentName = url.ToString(),
                DocumentType = StringResources.GetString(28242),
            };
        }

        return null;
    }
}
