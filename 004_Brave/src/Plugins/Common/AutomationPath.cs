using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>One level of an <see cref="AutomationPath"/>: an element of this control type and, where given, this name.</summary>
public record AutomationStep(ControlType ControlType, string? Name);

/// <summary>
/// A path through a window's UI Automation tree: the first step matches the window's own element
/// (the one FromHandle gives), each later step a child of the element the step before found.
/// </summary>
public class AutomationPath
{
    private readonly AutomationStep[] steps;

    private readonly ILogger logger;

    private readonly bool logError;

    public AutomationPath(IEnumerable<AutomationStep> steps, ILogger logger, bool logError)
    {
        this.steps = steps.ToArray();
        this.logger = logger;
        this.logError = logError;
    }

    /// <summary>Whether the whole path is there in the window.</summary>
    public bool TestPath(nint windowHandle) => Find(windowHandle) != null;

    /// <summary>The value of the path's last element, or null.</summary>
    public string? GetTextValue(nint windowHandle) => Find(windowHandle)?.Value;

    private AutomationElement? Find(nint windowHandle)
    {
        var element = AutomationElement.FromHandle(windowHandle);
        if (element == null)
        {
            LogError("No automation element for window {WindowHandle}", windowHandle);
            return null;
        }

        IEnumerable<AutomationElement> candidates = [element];
        for (var i = 0; i < steps.Length && element != null; i++)
        {
            var step = steps[i];
            element = candidates.FirstOrDefault(c => c.ControlType == step.ControlType && (step.Name == null || c.Name == step.Name));
            if (element == null)
                LogError("Step {Step} ({ControlType} {Name}) not found in window {WindowHandle}", i, step.ControlType, step.Name, windowHandle);
            else
                candidates = element.Children;
        }

        return element;
    }

    private void LogError(string message, params object?[] args)
    {
        if (logError)
            logger.LogError(message, args);
    }
}
