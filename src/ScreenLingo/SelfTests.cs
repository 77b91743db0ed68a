/*
 * Runs a fixed list of checks in order, prints the counts of passes and failures, and returns 1
 * when any check failed. Most checks build a Rig: a TrayApplication in testing mode, wired to
 * counting fakes for OCR, translation and capture, over a fresh temporary settings folder. Each
 * check drives the app by invoking protected event methods through reflection and reads private
 * fields by name. Results return through the message queue, so every wait pumps it. Checks on the
 * hotkey or the real clipboard drive the X display through xdotool and xclip. Benchmark reuses the
 * idle live watch to measure processor time per poll.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;

namespace ScreenLingo;

/// <summary>
/// The program's own checks (--self-test): one per feature through the real TrayApplication and the
/// classes the program joins, then the rules those features rest on. They need a display (xvfb-run)
/// and read private state by reflection, so the program itself keeps no test hooks.
/// </summary>
static class SelfTests
{
    /// <summary>
    /// Counters shared by every Test call, printed by Run at the end.
    /// </summary>
    static int passed, failed;

    public static int Run(string[] args)
    {
        // Settings and the legacy folder lookup stay inside a temporary data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        Test("start: window unless --background, shortcut in the tray", () =>
        {
            using var rig = new Rig();
            // true stands for a --background start and false for a normal one, and the window's
            // visibility must follow each call.
            rig.App.ShowStartupWindow(true);
            Expect(!rig.Result.Visible, "--background showed the window");
            rig.App.ShowStartupWindow(false);
            Expect(rig.Result.Visible, "the window did not open");
            // The first tray menu item must show the shortcut, which is the default Ctrl+Alt+` in
            // a fresh folder.
            Expect(Field<NotifyIcon>(rig.App, "tray").ContextMenuStrip.Items[0].Text.Contains("Ctrl+Alt+`"), "tray menu lacks the hotkey");
        });
        Test("hotkey: a press reaches Pressed, a changed key replaces the old one", () =>
        {
            using var hotkey = new HotkeyWindow();
            int presses = 0;
            hotkey.Pressed += () => presses++;
            // The second Register must drop Q, so of the three presses only the first Q and the W
            // count, which gives 2.
            Expect(hotkey.Register(WinInput.MOD_CONTROL | WinInput.MOD_ALT, (uint)Keys.Q), "register failed");
            Press("ctrl+alt+q");
            Expect(presses == 1, $"{presses} presses after the first key");
            Expect(hotkey.Register(WinInput.MOD_CONTROL | WinInput.MOD_ALT, (uint)Keys.W), "re-register failed");
            Press("ctrl+alt+q"); Press("ctrl+alt+w");
            Expect(presses == 2, $"{presses} presses after the change");
        });
        Test("area: overlay drag, tiny drag and Esc", () =>
        {
            // The overlay covers a screen rectangle that starts at (-50, 10). A drag from (110,
            // 60) back to (10, 10) spans 100×50 at client point (10, 10), which maps to (-40, 20,
            // 100, 50) on screen. The earlier 3×3 drag is too small to count.
            using var overlay = new SelectionOverlay(new Bitmap(200, 100), new Rectangle(-50, 10, 200, 100));
            Mouse(overlay, "OnMouseDown", 10, 10); Mouse(overlay, "OnMouseUp", 13, 13);
            Expect(overlay.DialogResult == DialogResult.None, "a tiny drag was taken");
            Mouse(overlay, "OnMouseDown", 110, 60); Mouse(overlay, "OnMouseUp", 10, 10);
            Expect(overlay.DialogResult == DialogResult.OK && overlay.SelectedBounds == new Rectangle(-40, 20, 100, 50)
                && overlay.SelectedImage.Size == new Size(100, 50), $"selection {overlay.SelectedBounds}");
            using var cancelled = new SelectionOverlay(new Bitmap(20, 20), new Rectangle(0, 0, 20, 20));
            // Esc is delivered through OnKeyDown directly rather than as a real key press.
            Invoke(cancelled, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Expect(cancelled.DialogResult == DialogResult.Cancel, "Esc did not cancel");
        });
        Test("area: capture button picks Area, OCR reads the selection, result shows time", () =>
        {
            // The real Tesseract engine reads a drawn image here, while translation still goes to
            // the fake, which echoes the text after the target code.
            using var ocr = new LocalOcr();
            using var rig = new Rig(ocr);
            rig.App.SetMode(InputMode.Clipboard);
            Click(Field<Button>(rig.Result, "capture"));
            Expect(rig.Settings.Mode == InputMode.Area, "capture did not switch to Area");
            rig.Select(TextImage("Hello world"));
            Expect(rig.Text("original").Contains("Hello world"), "OCR read: " + rig.Text("original"));
            // The status must carry the elapsed time, which the check recognises by the word 초.
            Expect(rig.Text("translation").StartsWith("[ko] Hello world") && rig.Text("status").Contains("초"), rig.Text("status"));
            // A blank bitmap gives the real engine no text, and that must show as the no-text
            // message.
            rig.Select(new Bitmap(120, 40));
            Expect(rig.Text("status").Contains("글자를 찾지"), "blank region: " + rig.Text("status"));
        });
        Test("area: low OCR confidence is flagged", () =>
        {
            using var rig = new Rig();
            // A confidence of 0.3 must count as low and be flagged in the status.
            rig.Ocr.Confidence = 0.3f;
            rig.Select(new Bitmap(10, 10));
            Expect(rig.Text("status").Contains("신뢰도"), rig.Text("status"));
        });
        Test("clipboard: another program's copy is heard, the app's own and a paused one are not", () =>
        {
            // true makes the monitor create its own window and listener, so this check needs no
            // Rig.
            using var monitor = new ClipboardMonitor(true);
            var heard = new List<string>();
            monitor.TextCopied += heard.Add;
            Expect(monitor.SetEnabled(true), "listener not enabled");
            // The monitor's own copy makes this process the clipboard owner, so that copy must not
            // be heard.
            monitor.Copy("own copy"); Pump(800);
            Shell("printf 'copied elsewhere' | xclip -selection clipboard >/dev/null 2>&1"); Pump(1500);
            monitor.SetEnabled(false);
            // This copy comes after the listener is off, so it must not be heard either; only the
            // xclip copy in between may remain.
            Shell("printf 'while paused' | xclip -selection clipboard >/dev/null 2>&1"); Pump(1000);
            Expect(heard.SequenceEqual(new[] { "copied elsewhere" }), "heard: " + string.Join(" | ", heard));
        });
        Test("clipboard: copied text switches to Clipboard mode and is translated", () =>
        {
            using var rig = new Rig();
            // false marks an automatic copy, which must also switch the mode to Clipboard.
            rig.App.AcceptClipboard("hello", false); Pump();
            Expect(rig.Settings.Mode == InputMode.Clipboard && rig.Text("translation") == "[ko] hello", rig.Text("translation"));
        });
        Test("clipboard rules: paused, live and blank ignored, manual bypasses pause, over 12,000 refused", () =>
        {
            using var rig = new Rig();
            rig.App.SetPaused(true);
            rig.App.AcceptClipboard("paused", false); Pump();
            // A paused automatic copy must not reach the translator, but a manual one must pass.
            Expect(rig.Translator.Calls == 0, "a paused copy was translated");
            rig.App.AcceptClipboard("manual", true); Pump();
            Expect(rig.Text("translation") == "[ko] manual", "manual: " + rig.Text("translation"));
            rig.App.AcceptClipboard("   ", true);
            // Whitespace alone and 12,001 characters must both be refused before translation, so
            // the call count stays at 1 and the status names the 12,000 limit.
            rig.App.AcceptClipboard(new string('a', 12001), true); Pump();
            Expect(rig.Translator.Calls == 1 && rig.Text("status").Contains("12,000"), rig.Text("status"));
            rig.App.SetMode(InputMode.Live);
            // In Live mode a copy must neither be translated nor change the mode.
            rig.App.AcceptClipboard("live", false); Pump();
            Expect(rig.Translator.Calls == 1 && rig.Settings.Mode == InputMode.Live, "a copy in live mode was taken");
        });
        Test("clipboard: the tray's current-clipboard item translates it, empty gives a message", () =>
        {
            using var rig = new Rig();
            // The second tray menu item translates what the clipboard holds at that moment.
            var item = Field<NotifyIcon>(rig.App, "tray").ContextMenuStrip.Items[1];
            // A single space must count as no text.
            Clipboard.SetText(" "); Pump();
            item.PerformClick();
            Expect(rig.Text("status").Contains("클립보드에 텍스트가 없습니다"), rig.Text("status"));
            Clipboard.SetText("from clipboard"); Pump();
            item.PerformClick(); Pump();
            Expect(rig.Text("translation") == "[ko] from clipboard", rig.Text("translation"));
        });
        Test("live: unchanged frames skip OCR, changes are translated, stop and resume", () =>
        {
            using var rig = new Rig();
            rig.App.SetMode(InputMode.Live);
            rig.App.StartLive(new Rectangle(0, 0, 40, 20));
            // Two polls of the same white frame must reach OCR only once, because the second
            // frame's fingerprint matches the first.
            Wait(rig.App.PollLiveAsync()); Wait(rig.App.PollLiveAsync());
            Expect(rig.Ocr.Calls == 1 && rig.Text("translation") == "[ko] Hello", $"{rig.Ocr.Calls} OCR runs");
            // A black frame together with new OCR text makes the next poll a change.
            rig.Capture.Color = Color.Black; rig.Ocr.Text = "Changed";
            Wait(rig.App.PollLiveAsync());
            Expect(rig.Ocr.Calls == 2 && rig.Text("translation") == "[ko] Changed", rig.Text("translation"));
            var live = Field<Button>(rig.Result, "live");
            Click(live);
            Wait(rig.App.PollLiveAsync());
            // The three captures are two before the colour change and one after it. A poll after
            // stopping must capture nothing, and the button must offer to resume.
            Expect(rig.Capture.Calls == 3 && live.Text == "실시간 재개", "a stopped watch captured");
            rig.Capture.Color = Color.Red;
            // Resuming must poll at once; the red frame differs, so captures reach 4 and OCR runs
            // reach 3.
            Click(live); Pump();
            Expect(rig.Capture.Calls == 4 && rig.Ocr.Calls == 3, "resume did not poll");
        });
        Test("live: app windows over the region pause it; no-text keeps watching, other errors stop", () =>
        {
            using var rig = new Rig();
            rig.App.SetMode(InputMode.Live);
            rig.Result.Present(false);
            // Watching exactly the shown window's bounds puts an app window over the region, so
            // the poll must skip the capture and report the overlap.
            rig.App.StartLive(rig.Result.Bounds);
            Wait(rig.App.PollLiveAsync());
            Expect(rig.Capture.Calls == 0 && rig.Text("status").Contains("겹칩니다"), rig.Text("status"));
            rig.Result.Hide();
            // A no-text error must keep the watch running, while any other exception must stop it.
            rig.Ocr.Error = new UserError("선택한 영역에서 글자를 찾지 못했습니다.");
            Wait(rig.App.PollLiveAsync());
            Expect(Field<bool>(rig.App, "liveRunning"), "no text stopped the watch");
            // Blue changes the frame, so the poll reaches OCR again instead of being skipped as
            // unchanged.
            rig.Capture.Color = Color.Blue; rig.Ocr.Error = new InvalidOperationException();
            Wait(rig.App.PollLiveAsync());
            Expect(!Field<bool>(rig.App, "liveRunning") && rig.Text("status").Contains("오류"), rig.Text("status"));
        });
        Test("reply: typed text goes into the detected language; empty, no language, too long", () =>
        {
            using var rig = new Rig();
            rig.Translator.Detected = "ja";
            // Text detected as Japanese must preselect Japanese as the reply language, so the
            // reply comes back tagged [ja].
            rig.App.AcceptClipboard("こんにちは", true); Pump();
            Field<TextBox>(rig.Result, "reply").Text = "안녕";
            Click(Field<Button>(rig.Result, "replyButton")); Pump();
            Expect(rig.Text("replyResult") == "[ja] 안녕", rig.Text("replyResult"));
            Wait(rig.App.TranslateReplyAsync(" ", "en"));
            Expect(rig.Text("replyResult").Contains("먼저 입력"), rig.Text("replyResult"));
            // "auto" is not a reply target, so it must be refused with the reply-language message.
            Wait(rig.App.TranslateReplyAsync("x", "auto"));
            Expect(rig.Text("replyResult").Contains("답변 언어"), rig.Text("replyResult"));
            Wait(rig.App.TranslateReplyAsync(new string('x', 12001), "en"));
            Expect(rig.Text("replyResult").Contains("12,000"), rig.Text("replyResult"));
        });
        Test("languages: a new source re-runs OCR, a new target only translates, retry", () =>
        {
            using var rig = new Rig();
            rig.Select(new Bitmap(10, 10));
            Commit(Field<ComboBox>(rig.Result, "source"), "en");
            // A new source must run OCR and translation again, bringing each to 2 after the first
            // selection, and must be saved to the settings file.
            Expect(rig.Ocr.Calls == 2 && rig.Translator.Calls == 2 && new SettingsStore(rig.Dir).Load().Source == "en", "source change");
            Commit(Field<ComboBox>(rig.Result, "target"), "ja");
            // A new target must only translate again: OCR stays at 2, and the fake's output shows
            // the new code.
            Expect(rig.Ocr.Calls == 2 && rig.Text("translation") == "[ja] Hello", "target change: " + rig.Text("translation"));
            Click(Field<Button>(rig.Result, "retry")); Pump();
            // Retry must translate a fourth time without running OCR again.
            Expect(rig.Ocr.Calls == 2 && rig.Translator.Calls == 4, "retry");
        });
        Test("pin is saved and restored; copy puts the translation on the clipboard", () =>
        {
            string dir;
            // The first Rig is disposed before the second opens the same folder, and the second
            // must restore the pin as it was saved.
            using (var rig = new Rig())
            {
                dir = rig.Dir;
                Click(Field<CheckBox>(rig.Result, "pin"));
                // After one click the window must not be on top, which means the pin starts on in
                // a fresh folder.
                Expect(!rig.Result.TopMost, "still on top");
                rig.App.AcceptClipboard("copy me", true); Pump();
                Click(Field<Button>(rig.Result, "copyButton"));
                // The fake's tagged output is what must reach the clipboard.
                Expect(Clipboard.GetText() == "[ko] copy me", "clipboard: " + Clipboard.GetText());
            }
            using var again = new Rig(dir: dir);
            Expect(!again.Result.TopMost && !Field<CheckBox>(again.Result, "pin").Checked, "pin not restored");
        });
        Test("settings dialog saves mode, hotkey, languages and the Run entry", () =>
        {
            using var rig = new Rig();
            Click(Field<Button>(rig.Result, "settingsButton"));
            // Once the button has opened it, the dialog is reached through the app's private
            // field.
            var form = Field<SettingsForm>(rig.App, "prefs");
            var controls = All(form).ToList();
            var combos = controls.OfType<ComboBox>().ToList();
            // The combos are picked by position, the first as mode and the third as target, so
            // this check depends on the order of the dialog's controls.
            combos[0].SelectedIndex = (int)InputMode.Live;
            combos[2].SelectedItem = Language.Targets.First(x => x.Code == "en");
            // Ctrl+Alt+F9 pressed in the shortcut box must be stored as the text "Ctrl+Alt+F9".
            Invoke(controls.OfType<TextBox>().Single(), "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Alt | Keys.F9));
            controls.OfType<CheckBox>().Single().Checked = true;
            Click(controls.OfType<Button>().First(x => x.Text == "저장"));
            var saved = new SettingsStore(rig.Dir).Load();
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            var entry = run?.GetValue("MelbeVan") as string;
            // The Run entry is read first and removed before any Expect, so a failing check does
            // not leave the program set to start with Windows.
            SettingsStore.SetStartup(false);
            Expect(saved.Mode == InputMode.Live && saved.Target == "en" && saved.Shortcut == "Ctrl+Alt+F9" && saved.StartWithWindows, "saved: " + saved);
            // The entry must end with --background, and saving must dispose the dialog.
            Expect(entry?.EndsWith("--background") == true && form.IsDisposed, "Run entry: " + entry);
        });
        Test("settings file: defaults, repair of bad values, legacy folder and hotkey migration", () =>
        {
            var dir = TempDir();
            Expect(new SettingsStore(dir).Load() == new AppSettings(), "defaults");
            // Each bad value must be repaired to its default: mode 9 to Area, source "xx" to auto,
            // target "auto" to ko, and the unusable shortcut to Ctrl+Alt+`.
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"SchemaVersion\":2,\"Mode\":9,\"Source\":\"xx\",\"Target\":\"auto\",\"Modifiers\":4,\"Key\":1}");
            var repaired = new SettingsStore(dir).Load();
            Expect(repaired.Mode == InputMode.Area && repaired.Source == "auto" && repaired.Target == "ko" && repaired.Shortcut == "Ctrl+Alt+`", "repair: " + repaired);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{not json");
            // Unparseable JSON must give the defaults rather than throw.
            Expect(new SettingsStore(dir).Load() == new AppSettings(), "a broken file was not reset");
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenLingo");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "settings.json"), "{\"Modifiers\":3,\"Key\":84,\"Target\":\"ja\"}");
            // A store built without a folder must fall back to the legacy file, keep its target
            // and replace its old shortcut with the current default.
            var migrated = new SettingsStore().Load();
            Expect(migrated.Target == "ja" && migrated.Shortcut == "Ctrl+Alt+`", "legacy: " + migrated);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{\"SchemaVersion\":2,\"Modifiers\":3,\"Key\":84}");
            // In a current schema-2 file the same shortcut values must be kept and read as
            // Ctrl+Alt+T.
            Expect(new SettingsStore(dir).Load().Shortcut == "Ctrl+Alt+T", "a current Ctrl+Alt+T was migrated");
        });
        Test("hide clears and stops live; the tray's exit closes everything", () =>
        {
            // There is no using here, because the tray's exit disposes the window itself.
            var rig = new Rig();
            rig.App.AcceptClipboard("hello", true); Pump();
            rig.App.SetMode(InputMode.Live);
            rig.App.StartLive(new Rectangle(0, 0, 10, 10));
            // Close by itself must hide the window without disposing it, and must also stop the
            // watch and clear the text.
            rig.Result.Close();
            Expect(!rig.Result.Visible && !rig.Result.IsDisposed && !Field<bool>(rig.App, "liveRunning") && rig.Text("translation") == "", "hide");
            var menu = Field<NotifyIcon>(rig.App, "tray").ContextMenuStrip;
            menu.Items.Cast<ToolStripItem>().Single(x => x.Text == "종료").PerformClick();
            Expect(rig.Result.IsDisposed, "exit left the window");
        });
        Test("late results are dropped after a cancel", () =>
        {
            using var rig = new Rig();
            rig.Translator.Gate = new TaskCompletionSource<bool>();
            rig.App.AcceptClipboard("first", true);
            // The first translation waits on its gate, and clearing Gate lets the second run at
            // once. Releasing the first afterwards must not overwrite the newer result.
            var gate = rig.Translator.Gate; rig.Translator.Gate = null;
            rig.App.AcceptClipboard("second", true); Pump();
            gate.SetResult(true); Pump();
            Expect(rig.Text("translation") == "[ko] second", rig.Text("translation"));
        });
        Test("idle benchmark: an unchanged screen reaches OCR once", () =>
        {
            // Five polls of an unchanged 400×300 region must reach OCR only once.
            var (polls, ocrRuns, _) = IdleWatch(5);
            Expect(polls == 5 && ocrRuns == 1, $"{ocrRuns} OCR runs in {polls} polls");
        });
        Test("translation: request, reply parsing and the endpoint setting", () =>
        {
            string? url = null;
            // Each inner pair holds a translated segment and its original. The segments "안녕" and "
            // 세계" must join as "안녕 세계", with "en" as the detected code.
            using var service = Service(request => { url = request.RequestUri!.AbsoluteUri; return Reply("[[[\"안녕\",\"hello\"],[\" 세계\",\" world\"]],null,\"en\"]"); });
            var result = Translate(service, "hello world");
            Expect(result == new Translation("안녕 세계", "en"), "parsed " + result);
            Expect(url!.StartsWith("https://translate.googleapis.com/translate_a/single?") && url.Contains("sl=auto&tl=ko&q=hello%20world"), url);
            // The environment variable overrides the endpoint. The fake handler only records the
            // URL, so nothing goes to the address set.
            Environment.SetEnvironmentVariable("SCREENLINGO_TRANSLATE_URL", "http://127.0.0.1:9/t");
            Translate(service, "hello");
            Environment.SetEnvironmentVariable("SCREENLINGO_TRANSLATE_URL", null);
            Expect(url.StartsWith("http://127.0.0.1:9/t?"), url);
            // This handler would answer 안녕 세계 to any request, so getting the text back unchanged
            // shows that no request was made.
            Expect(Translate(service, "same", "en", "en") == new Translation("same", "en"), "same language was sent");
        });
        Test("translation errors: limit, status, timeout, offline, unreadable, empty", () =>
        {
            // 429 and 403 must both read as a rate limit, and any other status must name its code,
            // such as (502).
            Expect(Failure(_ => Status((HttpStatusCode)429)).Contains("제한") && Failure(_ => Status(HttpStatusCode.Forbidden)).Contains("제한"), "403/429");
            Expect(Failure(_ => Status(HttpStatusCode.BadGateway)).Contains("(502)"), "other status");
            // The handler waits until its token is cancelled, so only the service's 300 ms timeout
            // can end the request.
            Expect(Failure(async token => { await Task.Delay(-1, token); return null!; }).Contains("15초"), "timeout");
            Expect(Failure(_ => throw new HttpRequestException()).Contains("인터넷"), "offline");
            // An object instead of an array, and an array too short to hold the parts, must both
            // count as unreadable.
            Expect(Failure(_ => Reply("{}")).Contains("응답을 읽을 수 없습니다") && Failure(_ => Reply("[[[\"a\"]],null]")).Contains("응답을"), "unreadable");
            // Whitespace-only text must be refused before any request is made.
            Expect(Failure(_ => Reply(""), " ").Contains("번역할 글자가 없습니다"), "empty text");
            using var cancel = new CancellationTokenSource();
            // A cancel from the caller must stay an OperationCanceledException rather than turn
            // into a timeout message.
            using var service = Service(_ => { cancel.Cancel(); return Task.FromCanceled<HttpResponseMessage>(cancel.Token); });
            var caught = Catch(() => service.TranslateAsync("x", "auto", "ko", cancel.Token));
            Expect(caught is OperationCanceledException, "a caller's cancel became " + caught);
        });
        Test("translation: long text split at 900 keeping line breaks", () =>
        {
            // 120 lines of about 25 characters each, so the text needs several pieces.
            var text = string.Concat(Enumerable.Range(0, 120).Select(i => $"line {i} with some words.\n"));
            var pieces = GoogleTranslation.SplitText(text);
            // Every piece must be at most 900 characters and end on a line break, and the pieces
            // must join back to the exact input.
            Expect(pieces.Count > 3 && pieces.All(x => x.Length <= 900 && x.EndsWith("\n")) && string.Concat(pieces) == text, "split");
            // 899 letters plus the emoji's two chars make 901, so the cut falls inside the pair;
            // no piece may end on its high surrogate.
            Expect(GoogleTranslation.SplitText(new string('a', 899) + "😀").All(x => !char.IsHighSurrogate(x[x.Length - 1])), "a surrogate pair was cut");
            int requests = 0;
            using var service = Service(request =>
            {
                requests++;
                // Each piece is echoed upper-cased, so the joined result can be compared with the
                // input.
                var q = Uri.UnescapeDataString(request.RequestUri!.Query.Split(new[] { "&q=" }, StringSplitOptions.None)[1]);
                return Reply("[[[" + System.Text.Json.JsonSerializer.Serialize(q.ToUpperInvariant()) + "]],null,\"en\"]");
            });
            Expect(Translate(service, text).Text == text.ToUpperInvariant() && requests == pieces.Count, "joined pieces");
        });
        Test("translation: script hint corrects the detected language", () =>
        {
            // Hangul in the text must override the service's "en".
            Expect(Translate(Service(_ => Reply("[[[\"x\"]],null,\"en\"]")), "안녕하세요 친구").DetectedLanguage == "ko", "Hangul kept en");
            // Han alone must not overrule a "ja" from the service, but it must replace a "ko" with
            // "zh-CN".
            Expect(Translate(Service(_ => Reply("[[[\"x\"]],null,\"ja\"]")), "中文汉字").DetectedLanguage == "ja", "kanji as ja overruled");
            Expect(Translate(Service(_ => Reply("[[[\"x\"]],null,\"ko\"]")), "中文汉字").DetectedLanguage == "zh-CN", "Han kept ko");
            // Any kana gives ja even when Han is present. In "Hello 세계 world", ten Latin letters
            // outnumber two Hangul, so there is no hint.
            Expect(Language.ScriptHint("こんにちは世界") == "ja" && Language.ScriptHint("Hello 세계 world") == null, "script hint");
        });
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>What an idle live watch costs: polls over a screen region that does not change.</summary>
    public static int Benchmark(string[] args)
    {
        // The first positive integer among the arguments sets the poll count, otherwise 40;
        // arguments "x" and "100" give 100 polls.
        int count = args.Select(x => int.TryParse(x, out var n) ? n : 0).FirstOrDefault(n => n > 0);
        var (polls, ocrRuns, perPoll) = IdleWatch(count > 0 ? count : 40);
        Console.WriteLine($"polls: {polls}, reached OCR: {ocrRuns}, processor time per poll: {perPoll.TotalMilliseconds:F2} ms");
        return 0;
    }

    static (int Polls, int OcrRuns, TimeSpan PerPoll) IdleWatch(int polls)
    {
        var ocr = new FakeOcr();
        // Built without a Rig, so ExitThread is called directly once the polls are done.
        var app = new TrayApplication(false, new SettingsStore(TempDir()), ocr, new FakeTranslator(), testing: true);
        app.SetMode(InputMode.Live);
        app.StartLive(new Rectangle(0, 0, 400, 300));
        var start = Process.GetCurrentProcess().TotalProcessorTime;
        for (int i = 0; i < polls; i++) Wait(app.PollLiveAsync());
        var spent = Process.GetCurrentProcess().TotalProcessorTime - start;
        app.ExitThread();
        // The figure is processor time rather than wall time, divided per poll: 200 ms over 40
        // polls gives 5 ms.
        return (polls, ocr.Calls, TimeSpan.FromTicks(spent.Ticks / polls));
    }

    static void Test(string name, Action body)
    {
        // A failure is only counted and printed, and the next check still runs. A TestFailure
        // prints its message, and any other exception prints its full text with the stack.
        try { body(); passed++; }
        catch (Exception ex) { failed++; Console.WriteLine($"FAIL {name}: {(ex is TestFailure ? ex.Message : ex.ToString())}"); }
    }

    sealed class TestFailure(string message) : Exception(message);

    static void Expect(bool condition, string message) { if (!condition) throw new TestFailure(message); }

    // Continuations come back through the message queue, so waiting pumps it.
    static void Wait(Task task)
    {
        var clock = Stopwatch.StartNew();
        // Sleeps 5 ms between pumps and stops looping after 60 seconds. GetResult then rethrows
        // the task's own exception rather than an AggregateException.
        while (!task.IsCompleted && clock.Elapsed.TotalSeconds < 60) { Application.DoEvents(); Thread.Sleep(5); }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Pumping for a fixed time lets posted continuations and clipboard messages arrive.
    /// </summary>
    static void Pump(int milliseconds = 300) => Wait(Task.Delay(milliseconds));

    /// <summary>
    /// The key goes through the X server, and 800 ms of pumping lets the hotkey message arrive.
    /// </summary>
    static void Press(string keys) { Shell("xdotool key " + keys); Pump(800); }

    /// <summary>
    /// The command is wrapped in double quotes for sh -c, so the commands passed here use single
    /// quotes inside.
    /// </summary>
    static void Shell(string command) => Process.Start(new ProcessStartInfo("sh", "-c \"" + command + "\"") { UseShellExecute = false })!.WaitForExit();

    /// <summary>
    /// Each call makes a new, uniquely named folder, so no two rigs share settings.
    /// </summary>
    static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melbevan-test-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Reads a private instance field by name, so a renamed field makes this lookup fail.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Finds the protected method by the exact runtime type of args, such as KeyEventArgs for
    /// OnKeyDown.
    /// </summary>
    static void Invoke(object target, string method, EventArgs args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { args.GetType() }, null)!.Invoke(target, new object[] { args });

    // The user's click, without needing the window on screen as PerformClick does.
    static void Click(Control control) => Invoke(control, "OnClick", EventArgs.Empty);

    /// <summary>
    /// A single left-button click at client coordinates x and y.
    /// </summary>
    static void Mouse(Control control, string method, int x, int y) => Invoke(control, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

    static void Commit(ComboBox combo, string code)
    {
        combo.SelectedItem = combo.Items.Cast<Language>().First(x => x.Code == code);
        // Setting SelectedItem from code does not raise SelectionChangeCommitted, so the user's
        // commit is raised by hand.
        Invoke(combo, "OnSelectionChangeCommitted", EventArgs.Empty);
        Pump();
    }

    /// <summary>
    /// Walks every nested control depth first, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    static Bitmap TextImage(string text)
    {
        // A white background with black text gives the OCR engine a readable sample.
        var image = new Bitmap(320, 60);
        using var graphics = Graphics.FromImage(image);
        graphics.Clear(Color.White);
        using var font = new Font(FontFamily.GenericSansSerif, 16);
        graphics.DrawString(text, font, Brushes.Black, 10, 15);
        return image;
    }

    /// <summary>
    /// A 300 ms timeout keeps the timeout checks fast.
    /// </summary>
    static GoogleTranslation Service(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) => new(new Handler((request, _) => send(request)), TimeSpan.FromMilliseconds(300));

    static Task<HttpResponseMessage> Reply(string json) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });

    static Task<HttpResponseMessage> Status(HttpStatusCode code) => Task.FromResult(new HttpResponseMessage(code));

    static Translation Translate(GoogleTranslation service, string text, string source = "auto", string target = "ko")
    {
        var task = service.TranslateAsync(text, source, target, CancellationToken.None);
        Wait(task);
        return task.Result;
    }

    static Exception? Catch(Func<Task> action)
    {
        try { Wait(action()); return null; }
        catch (Exception ex) { return ex; }
    }

    static string Failure(Func<CancellationToken, Task<HttpResponseMessage>> send, string text = "hello")
    {
        using var service = new GoogleTranslation(new Handler((_, token) => send(token)), TimeSpan.FromMilliseconds(300));
        // Returns the message of the UserError the call raised, or a marker text when the call
        // succeeded or failed with another exception.
        return (Catch(() => service.TranslateAsync(text, "auto", "ko", CancellationToken.None)) as UserError)?.Message ?? "no UserError";
    }

    sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        /// <summary>
        /// Every request goes to the supplied function instead of the network.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => send(request, token);
    }

    sealed class FakeOcr : IOcrService
    {
        /// <summary>
        /// Counts every call, whatever its result.
        /// </summary>
        public int Calls;
        public string Text = "Hello";
        public float Confidence = 0.9f;
        public Exception? Error;
        public Task<OcrResult> RecognizeAsync(Bitmap image, string source, CancellationToken token)
        {
            Calls++;
            // When Error is set, the returned task faults with it instead of returning text.
            return Error is null ? Task.FromResult(new OcrResult(Text, Confidence)) : Task.FromException<OcrResult>(Error);
        }
    }

    sealed class FakeTranslator : ITranslationService
    {
        public int Calls;
        public string Detected = "en";
        public TaskCompletionSource<bool>? Gate;
        public async Task<Translation> TranslateAsync(string text, string source, string target, CancellationToken token)
        {
            Calls++;
            // A Gate that is set holds the translation until the test completes it.
            if (Gate is { } gate) await gate.Task;
            // Tags the text with the target, as in "[ko] hello", and reports Detected only for an
            // "auto" source.
            return new("[" + target + "] " + text, source == "auto" ? Detected : source);
        }
    }

    sealed class FakeCapture : IScreenCapture
    {
        public int Calls;
        public Color Color = Color.White;
        public Bitmap Capture(Rectangle bounds)
        {
            Calls++;
            // Every frame is a single solid colour, so the same colour gives the same fingerprint
            // and a new colour gives a change.
            var image = new Bitmap(bounds.Width, bounds.Height);
            using var graphics = Graphics.FromImage(image);
            graphics.Clear(Color);
            return image;
        }
    }

    /// <summary>A TrayApplication in testing mode over a temporary settings folder.</summary>
    sealed class Rig : IDisposable
    {
        public readonly string Dir;
        public readonly FakeOcr Ocr = new();
        public readonly FakeTranslator Translator = new();
        public readonly FakeCapture Capture = new();
        public readonly TrayApplication App;

        public Rig(IOcrService? ocr = null, string? dir = null)
        {
            Dir = dir ?? TempDir();
            // A supplied OCR service, such as a real LocalOcr, replaces the fake; the translator
            // and capture are always the fakes.
            App = new TrayApplication(false, new SettingsStore(Dir), ocr ?? Ocr, Translator, testing: true, Capture);
        }

        public ResultForm Result => Field<ResultForm>(App, "result");
        public AppSettings Settings => Field<AppSettings>(App, "settings");
        /// <summary>
        /// Line breaks are turned back into LF, so checks can compare the text with plain strings.
        /// </summary>
        public string Text(string control) => Field<Control>(Result, control).Text.Replace("\r\n", "\n");

        // What a finished drag on the overlay leaves behind, then the same translation it starts.
        public void Select(Bitmap image)
        {
            // Sets the captured image and clears the previous text, as a finished drag would, then
            // waits until processing ends.
            App.GetType().GetField("lastImage", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(App, image);
            App.GetType().GetField("lastText", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(App, null);
            Wait(App.ProcessAsync(true));
        }

        /// <summary>
        /// Skips ExitThread when the window is already disposed, as happens after the exit check.
        /// </summary>
        public void Dispose() { if (!Result.IsDisposed) App.ExitThread(); }
    }
}
