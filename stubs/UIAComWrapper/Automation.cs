// Stand-in for UIAComWrapper, the UI Automation client. UI Automation is the desktop's and is not
// rebuilt: each window handle maps to an in-memory tree of elements that a caller registers.
using System.Collections.Concurrent;

namespace UIAComWrapper;

public sealed class ControlType
{
    public static readonly ControlType Pane = new(nameof(Pane));
    public static readonly ControlType ToolBar = new(nameof(ToolBar));
    public static readonly ControlType Group = new(nameof(Group));
    public static readonly ControlType Edit = new(nameof(Edit));

    private ControlType(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public override string ToString() => Name;
}

public class AutomationElement(ControlType controlType, string? name, string? value, params AutomationElement[] children)
{
    private static readonly ConcurrentDictionary<nint, AutomationElement> Windows = new();

    public ControlType ControlType { get; } = controlType;

    public string? Name { get; } = name;

    /// <summary>The element's value (an edit box's text), or null when it has none.</summary>
    public string? Value { get; } = value;

    public IReadOnlyList<AutomationElement> Children { get; } = children;

    /// <summary>Makes root the element tree of the window.</summary>
    public static void Register(nint windowHandle, AutomationElement root) => Windows[windowHandle] = root;

    /// <summary>The root element of the window, or null when there is no such window.</summary>
    public static AutomationElement? FromHandle(nint windowHandle) => Windows.GetValueOrDefault(windowHandle);
}
