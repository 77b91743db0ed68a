using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ScreenLingo;

sealed class WindowsClipboard : IClipboardReader
{
    [DllImport("user32.dll")] static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] static extern nint GetClipboardOwner();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    public uint Sequence => GetClipboardSequenceNumber();

    public bool OwnedByApp
    {
        get
        {
            var owner = GetClipboardOwner();
            if (owner == 0) return false;
            GetWindowThreadProcessId(owner, out var processId);
            return processId == (uint)Process.GetCurrentProcess().Id;
        }
    }

    [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] static extern bool CloseClipboard();
    [DllImport("user32.dll")] static extern nint GetClipboardData(uint format);
    [DllImport("kernel32.dll")] static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] static extern bool GlobalUnlock(nint memory);
    const uint CF_UNICODETEXT = 13;

    /// <summary>
    /// The clipboard's text or null; a clipboard that another program holds open throws
    /// ExternalException. The app's own copy is read through WinForms, which holds it already; on
    /// X, asking the owner would wait on this very thread.
    /// </summary>
    public string? ReadText()
    {
        if (OwnedByApp) return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        if (!OpenClipboard(0)) throw new ExternalException("클립보드를 다른 프로그램이 사용 중입니다.", Marshal.GetLastWin32Error());
        try
        {
            var data = GetClipboardData(CF_UNICODETEXT);
            if (data == 0) return null;
            try { return Marshal.PtrToStringUni(GlobalLock(data)); }
            finally { GlobalUnlock(data); }
        }
        finally { CloseClipboard(); }
    }
}

/// <summary>
/// Listens for clipboard changes in a hidden window of its own, like HotkeyWindow, and raises
/// TextCopied for text that another program copied.
/// </summary>
sealed class ClipboardMonitor : NativeWindow, IDisposable
{
    [DllImport("user32.dll", SetLastError = true)] static extern bool AddClipboardFormatListener(nint hwnd);
    [DllImport("user32.dll")] static extern bool RemoveClipboardFormatListener(nint hwnd);
    readonly bool manageOwnListener;
    readonly IClipboardReader reader = new WindowsClipboard();
    bool listening;
    uint lastSequence;
    public event Action<string>? TextCopied;
    public event Action<string>? ReadFailed;

    public ClipboardMonitor(bool manageOwnListener)
    {
        this.manageOwnListener = manageOwnListener;
        if (manageOwnListener) CreateHandle(new CreateParams { Caption = "ScreenLingo.Clipboard" });
    }

    /// <summary>Returns false only when listening could not be turned on.</summary>
    public bool SetEnabled(bool enabled)
    {
        if (!manageOwnListener || enabled == listening) return true;
        if (enabled && !AddClipboardFormatListener(Handle)) return false;
        if (!enabled) RemoveClipboardFormatListener(Handle);
        listening = enabled;
        return true;
    }

    // The app's own copy makes the app the owner, so OwnedByApp keeps it from being translated back.
    public void Copy(string text) => Clipboard.SetText(text);

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WinInput.WM_CLIPBOARDUPDATE && listening)
        {
            // One change can be announced more than once; the sequence tells a new one.
            var sequence = reader.Sequence;
            if (sequence != lastSequence && !reader.OwnedByApp)
            {
                lastSequence = sequence;
                try
                {
                    var text = reader.ReadText();
                    if (text != null) TextCopied?.Invoke(text);
                }
                catch (ExternalException) { ReadFailed?.Invoke("복사한 텍스트를 읽지 못했습니다. 다시 복사해 주세요."); }
            }
        }
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        SetEnabled(false);
        if (Handle != IntPtr.Zero) HotkeyWindow.Release(this);
    }
}
