/*
 * Connects the overlay window to Windows. At construction it asks once for the window to be left
 * out of screen capture. It also registers two global hotkeys: their WM_HOTKEY messages arrive
 * through the window's message hook and run the matching toggle action. Without Windows or a
 * native window handle, the handle stays zero, Apply and Dispose return early, and both status
 * properties keep their "not available" texts.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Input;

namespace Prisalin.Companion.Overlay;

/// <summary>
/// The overlay's Windows calls: global hotkeys (RegisterHotKey, answered through the window's
/// message hook) and keeping the overlay out of screen capture (SetWindowDisplayAffinity).
/// Elsewhere both report that they are not available on this system.
/// </summary>
internal sealed class OverlayPlatform : IDisposable
{
    private const uint WmHotkey = 0x0312;
    private const uint ExcludeFromCapture = 0x11;
    private readonly IntPtr _window;
    private readonly Action[] _hotkeyActions;

    public OverlayPlatform(Window window, Action toggleVisibility, Action togglePreview)
    {
        // Hotkey id 1 runs index 0 and id 2 runs index 1, matching the ids Apply registers.
        _hotkeyActions = [toggleVisibility, togglePreview];
        if (!OperatingSystem.IsWindows() || window.TryGetPlatformHandle()?.Handle is not { } handle) return;
        _window = handle;
        // Capture exclusion is requested only here, so a refusal stays reported for the window's
        // lifetime.
        CaptureExclusion = SetWindowDisplayAffinity(handle, ExcludeFromCapture)
            ? new(OverlayCaptureExclusionState.Active, "The overlay is left out of screen capture and recordings.")
            : new(OverlayCaptureExclusionState.Failed, $"Windows refused capture exclusion (error {Marshal.GetLastPInvokeError()}).");
        Win32Properties.AddWndProcHookCallback(window, OnMessage);
    }

    public string HotkeyStatus { get; private set; } = "Global hotkeys are not available on this system.";
    public OverlayCaptureExclusion CaptureExclusion { get; } = new(OverlayCaptureExclusionState.NotAvailable, "Leaving the overlay out of screen capture is not available on this system.");

    /// <summary>Registers the settings' two hotkeys, replacing the previous ones.</summary>
    public void Apply(PrisalinOverlaySettings settings)
    {
        if (_window == IntPtr.Zero) return;
        var results = new List<string>();
        foreach (var (id, gesture) in new[] { (1, settings.ToggleVisibilityHotkey), (2, settings.TogglePreviewHotkey) })
        {
            // The old registration under this id goes first, even when the new gesture is empty,
            // so clearing a hotkey frees it.
            UnregisterHotKey(_window, id);
            if (string.IsNullOrWhiteSpace(gesture)) continue;
            var key = KeyGesture.Parse(gesture);
            // Win32 modifier flags are Alt 1, Control 2, Shift 4 and the Windows key 8, so
            // Ctrl+Shift gives 6.
            var modifiers = (key.KeyModifiers.HasFlag(KeyModifiers.Alt) ? 1u : 0) | (key.KeyModifiers.HasFlag(KeyModifiers.Control) ? 2u : 0) | (key.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 4u : 0) | (key.KeyModifiers.HasFlag(KeyModifiers.Meta) ? 8u : 0);
            // Only letters, digits and F1–F24 map to a virtual key; F2 gives 0x70 + 1 = 0x71. Any
            // other key yields 0, and the gesture is reported as not registered without calling
            // RegisterHotKey.
            var virtualKey = key.Key switch { >= Key.A and <= Key.Z => 0x41 + (uint)(key.Key - Key.A), >= Key.D0 and <= Key.D9 => 0x30 + (uint)(key.Key - Key.D0), >= Key.F1 and <= Key.F24 => 0x70 + (uint)(key.Key - Key.F1), _ => 0u };
            results.Add(virtualKey != 0 && RegisterHotKey(_window, id, modifiers, virtualKey) ? $"{gesture} registered" : $"{gesture} could not be registered");
        }
        // When both gestures are empty there are no results.
        HotkeyStatus = results.Count == 0 ? "No hotkeys set." : string.Join(" · ", results);
    }

    private IntPtr OnMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only ids 1 and 2 are handled; anything else passes on with handled left false.
        if (message == WmHotkey && wParam.ToInt32() is 1 or 2)
        {
            _hotkeyActions[wParam.ToInt32() - 1]();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_window == IntPtr.Zero) return;
        UnregisterHotKey(_window, 1);
        UnregisterHotKey(_window, 2);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
}
