namespace ScreenLingo;
/// <summary>
/// Defaults apply when a stored file lacks a field; 0xC0 is the key paired with Ctrl+Alt.
/// </summary>
public sealed record AppSettings{public int SchemaVersion{get;init;}=2;public bool AlwaysOnTop{get;init;}=true;public InputMode Mode{get;set;}=InputMode.Clipboard;public string Source{get;set;}="auto";public string Target{get;set;}="ko";public uint Modifiers{get;set;}=HotkeyWindow.Control|HotkeyWindow.Alt;public uint Key{get;set;}=0xC0;
 public bool StartWithWindows{get;init;}
 public string Shortcut=>HotkeyWindow.Format(Modifiers,Key);}
