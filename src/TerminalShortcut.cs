using System.Windows.Input;

namespace Terminal.App;

/// <summary>Reads a shortcut text such as "Ctrl+Shift+T" as WPF reads key gestures.</summary>
public static class TerminalShortcut
{
    public static KeyGesture Parse(string text) => (KeyGesture)new KeyGestureConverter().ConvertFromInvariantString(text)!;
}
