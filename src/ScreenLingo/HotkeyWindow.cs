using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ScreenLingo;

sealed class HotkeyWindow : NativeWindow, IDisposable
{
    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(nint hwnd, int id);
    int id = 0x1005; uint mods, key; bool registered;
    public event Action? Pressed;
    /// <summary>
    /// A hidden top-level window, never shown, still receives WM_HOTKEY; Mono cannot create the
    /// message-only kind (parent HWND_MESSAGE).
    /// </summary>
    public HotkeyWindow() => CreateHandle(new CreateParams { Caption = "ScreenLingo.Hotkey" });
    public bool Register(uint modifiers, uint virtualKey)
    {
        if (registered && mods == modifiers && key == virtualKey) return true;
        // Ids alternate between two values so the new hotkey registers before the old one is
        // released; on failure the previous binding stays active.
        int replacement = id == 0x1005 ? 0x1006 : 0x1005;
        if (!RegisterHotKey(Handle, replacement, modifiers | WinInput.MOD_NOREPEAT, virtualKey)) return false;
        if (registered) UnregisterHotKey(Handle, id);
        id = replacement; mods = modifiers; key = virtualKey; registered = true; return true;
    }
    protected override void WndProc(ref Message m)
    {
        // Only the current id fires, so a stale message from the replaced registration is ignored.
        if (m.Msg == WinInput.WM_HOTKEY && m.WParam.ToInt32() == id) Pressed?.Invoke();
        base.WndProc(ref m);
    }
    public static bool ValidKey(Keys k) => k == Keys.Oemtilde || k is >= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9 or >= Keys.F1 and <= Keys.F12;
    public static string Format(uint m, uint k) => (((m & WinInput.MOD_CONTROL) > 0 ? "Ctrl+" : "") + ((m & WinInput.MOD_ALT) > 0 ? "Alt+" : "") + ((m & WinInput.MOD_SHIFT) > 0 ? "Shift+" : "") + (k == (uint)Keys.Oemtilde ? "`" : ((Keys)k).ToString()));
    public void Dispose() { if (registered) UnregisterHotKey(Handle, id); Release(this); }
    // Mono's X11 driver destroys only a control's window and throws for a bare NativeWindow, so
    // there the never-shown window is only let go.
    internal static void Release(NativeWindow window) { if (Type.GetType("Mono.Runtime") is null) window.DestroyHandle(); else window.ReleaseHandle(); }
}
