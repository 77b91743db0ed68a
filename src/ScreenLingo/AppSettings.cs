namespace ScreenLingo;
/// <summary>
/// Defaults apply when a stored file lacks a field; the default hotkey is Ctrl+Alt+`.
/// </summary>
public sealed record AppSettings{public int SchemaVersion{get;init;}=2;public bool AlwaysOnTop{get;init;}=true;public InputMode Mode{get;set;}=InputMode.Clipboard;public string Source{get;set;}="auto";public string Target{get;set;}="ko";public uint Modifiers{get;set;}=WinInput.MOD_CONTROL|WinInput.MOD_ALT;public uint Key{get;set;}=(uint)Keys.Oemtilde;
 public bool StartWithWindows{get;init;}
 public string Shortcut=>HotkeyWindow.Format(Modifiers,Key);}
