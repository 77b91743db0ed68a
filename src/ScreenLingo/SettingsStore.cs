/*
 * Loads and saves the app's settings as JSON, checking every field on load and writing through a
 * temporary file on save. Load returns defaults when the file cannot be read or parsed, and
 * replaces any out-of-range mode, language or hotkey with a fallback. SetStartup separately edits
 * the per-user Run registry key.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ScreenLingo;

sealed class SettingsStore(string? directory = null)
{
    string? custom = directory;
    public string DirectoryPath { get; } = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelbeVan");
    string FilePath => Path.Combine(DirectoryPath, "settings.json");
    /// <summary>
    /// The legacy ScreenLingo folder is read only when no MelbeVan file exists and no directory was
    /// given; writes always go to DirectoryPath.
    /// </summary>
    string ReadPath => File.Exists(FilePath) || custom is not null ? FilePath : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenLingo", "settings.json");
    public bool Exists => File.Exists(ReadPath);
    public AppSettings Load()
    {
        try
        {
            var json = File.ReadAllText(ReadPath);
            var s = JsonSerializer.Deserialize<AppSettings>(json) ?? new();
            using var document = JsonDocument.Parse(json);
            // A file with no SchemaVersion, or one below 2, counts as legacy; this only affects
            // the hotkey key mapping below.
            bool legacy = !document.RootElement.TryGetProperty("SchemaVersion", out var version) || version.GetInt32() < 2;
            var cleanState = s with { SchemaVersion = 2 }; cleanState.Mode = Enum.IsDefined(typeof(InputMode), s.Mode) ? s.Mode : InputMode.Area;
            cleanState.Source = Language.Sources.Any(x => x.Code == s.Source) ? s.Source : "auto";
            cleanState.Target = Language.Targets.Any(x => x.Code == s.Target) ? s.Target : "ko";
            // Modifiers must lie in 1–7 and include Ctrl or Alt; for example, 4 (Shift alone)
            // fails and becomes Ctrl+Alt.
            cleanState.Modifiers = s.Modifiers is >= 1 and <= 7 && (s.Modifiers & (WinInput.MOD_CONTROL | WinInput.MOD_ALT)) > 0 ? s.Modifiers : WinInput.MOD_CONTROL | WinInput.MOD_ALT;
            // In a legacy file, Ctrl+Alt+T becomes Ctrl+Alt+backtick; in any file, a key that
            // ValidKey rejects also becomes backtick.
            cleanState.Key = legacy && s.Modifiers == (WinInput.MOD_CONTROL | WinInput.MOD_ALT) && s.Key == (uint)Keys.T ? (uint)Keys.Oemtilde : HotkeyWindow.ValidKey((Keys)s.Key) ? s.Key : (uint)Keys.Oemtilde;
            return cleanState;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DirectoryPath);
        var temporaryPath = FilePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // File.Replace needs an existing destination, so the first save moves the file instead.
        if (File.Exists(FilePath)) File.Replace(temporaryPath, FilePath, null); else File.Move(temporaryPath, FilePath);
    }
    public static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (enabled) key.SetValue("MelbeVan", $"\"{Application.ExecutablePath}\" --background");
        else key.DeleteValue("MelbeVan", false);
        // The ScreenLingo value is deleted in both cases, so at most the MelbeVan entry remains.
        key.DeleteValue("ScreenLingo", false);
    }
}
