using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Prisalin.Companion.App;

/// <summary>
/// Turns a TextBox into a hotkey field: the key combination pressed in it becomes its value, and
/// typed text never does.
/// </summary>
public sealed class HotkeyCaptureBinding
{
    private readonly TextBox _box;
    private string? _hotkey;

    public HotkeyCaptureBinding(TextBox box)
    {
        _box = box;
        // Read-only keeps typing, paste and cut from changing the text while the box can still be
        // focused and receive key presses.
        _box.IsReadOnly = true;
        // Tunnel runs before the TextBox's own key handling, which would otherwise take keys such
        // as Ctrl+A, Ctrl+C or the arrows for itself before the gesture is seen.
        _box.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// The gesture text as KeyGesture writes it (for example "Ctrl+Shift+F8"), or null for none.
    /// </summary>
    public string? Hotkey
    {
        get => _hotkey;
        set
        {
            _hotkey = value;
            _box.Text = value ?? "";
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Tab and Shift+Tab still move focus, so keyboard users can leave the box.
        if (e.Key == Key.Tab && (e.KeyModifiers & ~KeyModifiers.Shift) == KeyModifiers.None)
            return;
        e.Handled = true;
        if (e.Key is Key.Back or Key.Delete)
        {
            Hotkey = null;
            return;
        }

        // A modifier pressed on its own is the start of a combination, not a hotkey; the value
        // changes only once the main key arrives.
        if (IsModifierKey(e.Key))
            return;
        Hotkey = new KeyGesture(e.Key, e.KeyModifiers).ToString();
    }

    private static bool IsModifierKey(Key key) => key is
        Key.None or
        Key.LeftCtrl or Key.RightCtrl or
        Key.LeftShift or Key.RightShift or
        Key.LeftAlt or Key.RightAlt or
        Key.LWin or Key.RWin;
}
