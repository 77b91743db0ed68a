/*
 * Runs a single-instance tray app that turns a selected screen region or copied text into a
 * translation shown in a result window. Main handles the test switches, takes a per-session named
 * mutex, then runs TrayApplication as the message-loop context. TrayApplication wires the tray
 * menu, hotkey, clipboard monitor and result-window events to three input modes: area, clipboard
 * and live. Region images go through OCR and then translation in ProcessAsync, and live mode
 * repeats this on a timer only when the captured frame changes. A generation counter paired with a
 * cancellation source drops results from superseded requests, and a second pair does the same for
 * reply translations.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScreenLingo;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // OMP_THREAD_LIMIT is the OpenMP cap on threads, so OpenMP-based native code loaded later
        // in this process is limited to two threads. It must be set before any such code starts.
        Environment.SetEnvironmentVariable("OMP_THREAD_LIMIT", "2");
        // Visual styles and text rendering must be set before the first window is created, so they
        // come ahead of the test paths and the tray setup. The per-monitor DPI mode is in App.config.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The self-test and benchmark paths return their exit code before the mutex is taken, so
        // they can run while a normal instance is open.
        if (args.Contains("--self-test", StringComparer.Ordinal))
        {
            return SelfTests.Run(args);
        }
        if (args.Contains("--idle-benchmark", StringComparer.Ordinal))
        {
            return SelfTests.Benchmark(args);
        }

        // The Local prefix scopes the mutex to the current session. created is false when another
        // process already made it, and the using keeps it held until Main returns.
        using var instanceLock = new Mutex(true, "Local\\ScreenLingo.Portable.v1", out var created);
        if (!created)
        {
            MessageBox.Show("MelbeVan가 이미 실행 중입니다. 트레이 아이콘이나 설정한 단축키를 사용하세요.", "MelbeVan");
            return 0;
        }

        // Unhandled exceptions on the UI thread show a warning with the exception message, and the
        // message loop keeps running instead of the process ending.
        Application.ThreadException += (_, e) => MessageBox.Show("작업을 완료하지 못했습니다. 다시 시도해 주세요.\n" + e.Exception.Message,
            "MelbeVan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        try
        {
            // With the background switch the tray icon appears but the result window is not shown
            // at startup.
            using var app = new TrayApplication(args.Contains("--background", StringComparer.Ordinal));
            Application.Run(app);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("프로그램을 시작할 수 없습니다. ZIP 전체를 풀었는지 확인해 주세요.\n" + ex.Message,
                "MelbeVan", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}

sealed class TrayApplication : ApplicationContext
{
    private readonly SettingsStore store;
    private readonly HotkeyWindow hotkey = new();
    private AppSettings settings;
    private readonly NotifyIcon tray;
    private readonly ResultForm result;
    private readonly ClipboardMonitor clipboard;
    /// <summary>
    /// The 1500 ms interval is the live polling period named in the live notices.
    /// </summary>
    private readonly System.Windows.Forms.Timer liveTimer = new() { Interval = 1500 };
    private readonly bool testing;
    private ToolStripMenuItem? areaItem, clipboardItem, pauseItem, liveItem;
    private Rectangle liveBounds;
    private bool liveRunning;
    private bool livePolling;
    private bool liveObscured;
    /// <summary>
    /// Counts ProcessAsync calls that have not finished yet. PollLiveAsync skips its tick while
    /// this is above zero, so live frames never queue up behind a running OCR.
    /// </summary>
    private int processingCount;
    /// <summary>
    /// Fingerprint of the last live frame that was processed. An identical frame skips OCR
    /// entirely.
    /// </summary>
    private string? liveFingerprint;
    /// <summary>
    /// Source, target and trimmed recognized text of the last completed live translation. A live
    /// pass producing the same key skips the translation call.
    /// </summary>
    private string? liveTextKey;
    private bool clipboardPaused;
    private SettingsForm? prefs;
    private SelectionOverlay? overlay;
    private readonly IOcrService ocr;
    private readonly ITranslationService translator;
    private readonly IScreenCapture capture;
    private Bitmap? lastImage;
    private string? lastText;
    private OcrResult? lastOcr;
    private string? ocrSource;
    /// <summary>
    /// CancelOperation increments generation. Each ProcessAsync call captures the value at its
    /// start and discards its result if the value has moved on by the time an await returns.
    /// </summary>
    private CancellationTokenSource? operation;   // OCR/번역
    /// <summary>
    /// Same guard for reply translations, kept apart so replies and the main translation cancel
    /// independently.
    /// </summary>
    private CancellationTokenSource? replyOperation;
    private long replyGeneration;
    private long generation;
    private bool selecting;
    private bool exiting;

    /// <summary>
    /// The overrides let tests inject services. With testing set, no clipboard listener, hotkey,
    /// region overlay or live timer is started.
    /// </summary>
    public TrayApplication(bool background, SettingsStore? storeOverride = null, IOcrService? ocrOverride = null,
        ITranslationService? translatorOverride = null, bool testing = false, IScreenCapture? captureOverride = null)
    {
        this.testing = testing;
        capture = captureOverride ?? new ScreenCapture();
        store = storeOverride ?? new SettingsStore();
        ocr = ocrOverride ?? new LocalOcr();
        translator = translatorOverride ?? new GoogleTranslation();
        clipboard = new ClipboardMonitor(manageOwnListener: !testing);
        settings = store.Load();
        result = new ResultForm(settings, clipboard.Copy);
        _ = result.Handle; // 자기 소유 창에도 요청을 안전하게 보낼 핸들을 먼저 만든다.
        tray = new NotifyIcon { Icon = result.Icon ?? SystemIcons.Application, Text = "MelbeVan · " + settings.Shortcut, Visible = true };
        var menu = new ContextMenuStrip();
        // UpdateModeUi rewrites Items[0] when the shortcut changes, so this entry must stay first
        // in the menu.
        menu.Items.Add("영역 선택 (" + settings.Shortcut + ")", null, (_, _) => TranslateInput());
        menu.Items.Add("현재 클립보드 번역", null, (_, _) => TranslateClipboard());
        menu.Items.Add("번역 창 열기", null, (_, _) => { result.Show(); result.Activate(); });
        areaItem = new ToolStripMenuItem("사각형 선택 방식", null, (_, _) => SetMode(InputMode.Area));
        clipboardItem = new ToolStripMenuItem("클립보드 자동 번역 방식", null, (_, _) => SetMode(InputMode.Clipboard));
        liveItem = new ToolStripMenuItem("실시간 영역 번역", null, (_, _) =>
        {
            SetMode(InputMode.Live);
            if (!testing) SelectArea();
        });
        pauseItem = new ToolStripMenuItem("클립보드 일시정지", null, (_, _) => SetPaused(!clipboardPaused));
        menu.Items.AddRange(new ToolStripItem[] { areaItem, clipboardItem, liveItem, pauseItem });
        menu.Items.Add("설정", null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitThread());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => TranslateInput();
        hotkey.Pressed += TranslateInput;
        result.CaptureRequested += TranslateInput;
        result.SettingsRequested += ShowSettings;
        // Choosing live mode from the result window opens region selection immediately, because
        // live mode needs a region to watch.
        result.ModeChanged += mode => { SetMode(mode); if (mode == InputMode.Live && !testing) SelectArea(); };
        result.LiveRequested += ToggleLive;
        liveTimer.Tick += async (_, _) => await PollLiveAsync();
        result.PauseChanged += SetPaused;
        result.PinChanged += pinned => { settings = settings with { AlwaysOnTop = pinned }; SaveSettings(); };
        result.ReplyRequested += (text, target) => _ = TranslateReplyAsync(text, target);
        result.ReplyInvalidated += CancelReply;
        clipboard.TextCopied += text => AcceptClipboard(text, false);
        clipboard.ReadFailed += msg => tray.ShowBalloonTip(3000, "MelbeVan", msg, ToolTipIcon.Warning);
        result.RetryRequested += () =>
        {
            // In live mode with a region, retry restarts the timer and polls once at once.
            // Otherwise it re-translates without forcing OCR, so a cached OCR result for the same
            // source language is reused.
            if (settings.Mode == InputMode.Live && !liveBounds.IsEmpty) { StartLive(liveBounds); _ = PollLiveAsync(); }
            else StartTranslation(false);
        };
        // Hiding the window by hand stops live polling, cancels work and drops the current input
        // and reply.
        result.HiddenByUser += () => { StopLive(); ClearInput(); result.ClearReply(); result.Reset(settings.Mode, clipboardPaused); };
        // A source change forces OCR because recognition depends on the source language. A target
        // change only re-translates the existing text.
        result.SourceChanged += s => { settings = settings with { Source = s }; SaveSettings(); StartTranslation(true); };
        result.TargetChanged += t => { settings = settings with { Target = t }; SaveSettings(); StartTranslation(false); };
        UpdateModeUi();
        if (testing) return;
        // If the clipboard listener cannot be enabled at startup, the app continues with clipboard
        // translation marked paused.
        if (!UpdateClipboardListener()) { clipboardPaused = true; UpdateModeUi(); }
        var registered = hotkey.Register(settings.Modifiers, settings.Key);
        // BeginInvoke defers this until Application.Run starts the message loop, so the startup
        // window and any hotkey warning appear after construction finishes.
        _ = result.BeginInvoke(new Action(() =>
        {
            ShowStartupWindow(background);
            if (!registered)
            {
                MessageBox.Show("영역 선택 단축키를 다른 프로그램이 사용 중입니다. 설정에서 다른 조합을 지정하세요.", "MelbeVan");
                ShowSettings();
            }
        }));
    }

    internal void ShowStartupWindow(bool background) { if (!background) result.Present(activateWindow: false); }

    /// <summary>
    /// The listener is on only outside tests, when not paused, not selecting a region and not in
    /// live mode. Callers treat a false return as a registration failure.
    /// </summary>
    private bool UpdateClipboardListener() => clipboard.SetEnabled(!testing && !clipboardPaused && !selecting &&
        settings.Mode != InputMode.Live);

    private void UpdateModeUi()
    {
        result.Sync(settings, clipboardPaused);
        areaItem!.Checked = settings.Mode == InputMode.Area;
        clipboardItem!.Checked = settings.Mode == InputMode.Clipboard;
        liveItem!.Checked = settings.Mode == InputMode.Live;
        result.LiveState(liveRunning, !liveBounds.IsEmpty);
        pauseItem!.Enabled = settings.Mode != InputMode.Live;
        pauseItem.Checked = clipboardPaused;
        tray.Text = "MelbeVan · " + (settings.Mode == InputMode.Live ? (liveRunning ? "실시간 번역 중" : "실시간 중지")
            : settings.Mode == InputMode.Area ? "사각형" : clipboardPaused ? "클립보드 일시정지" : "클립보드 자동 번역");
        tray.ContextMenuStrip.Items[0].Text = "영역 선택 (" + settings.Shortcut + ")";
    }

    /// <summary>
    /// CancelOperation bumps the generation before the cached input is cleared, so any in-flight
    /// result is discarded rather than shown for input that no longer exists.
    /// </summary>
    private void ClearInput()
    {
        CancelOperation();
        lastImage?.Dispose(); lastImage = null;
        lastText = null; lastOcr = null; ocrSource = null;
    }

    /// <summary>
    /// Switching to the current mode does nothing. Otherwise the live region, live key and cached
    /// input are all reset. If the listener cannot be set for the new mode, the mode falls back to
    /// Area with a warning, and the result is saved.
    /// </summary>
    internal void SetMode(InputMode mode)
    {
        if (settings.Mode == mode) return;
        StopLive(); liveBounds = Rectangle.Empty; liveTextKey = null; ClearInput();
        settings = settings with { Mode = mode };
        if (!UpdateClipboardListener()) { settings = settings with { Mode = InputMode.Area };
            tray.ShowBalloonTip(3000, "MelbeVan", "클립보드 알림을 등록하지 못했습니다. 앱을 다시 실행해 주세요.", ToolTipIcon.Warning); }
        UpdateModeUi(); result.Reset(settings.Mode, false); SaveSettings();
    }

    internal void SetPaused(bool paused)
    {
        CancelOperation();
        clipboardPaused = paused;
        // If enabling fails, the state is forced to paused and the listener is updated again so it
        // ends up off.
        if (!UpdateClipboardListener()) { clipboardPaused = true; UpdateClipboardListener(); }
        UpdateModeUi();
        result.Notice(clipboardPaused ? "클립보드 자동 번역 일시정지 중" : "이제 새로 복사하는 텍스트를 자동 번역합니다.");
    }

    internal void TranslateInput()
    {
        // In live mode the mode is kept, so the new selection becomes the watched region. Any
        // other mode switches to area.
        if (settings.Mode != InputMode.Live) SetMode(InputMode.Area);
        if (!testing) SelectArea();
    }

    private void TranslateClipboard()
    {
        try
        {
            // Reads the clipboard once on demand. ExternalException covers the clipboard being
            // held by another process.
            var text = new WindowsClipboard().ReadText();
            if (string.IsNullOrWhiteSpace(text))
            {
                result.Show();
                result.Error("클립보드에 텍스트가 없습니다. 먼저 복사해 주세요.");
                return;
            }
            AcceptClipboard(text, true);
        }
        catch (ExternalException)
        {
            result.Show();
            result.Error("클립보드를 사용 중입니다. 잠시 후 단축키를 다시 눌러 주세요.");
        }
    }

    internal void AcceptClipboard(string text, bool manual)
    {
        // Automatic copies are ignored while paused or in live mode. The manual menu command
        // bypasses those two checks but not selecting, exiting or blank text.
        if (exiting || selecting || (!manual && (clipboardPaused || settings.Mode == InputMode.Live)) || string.IsNullOrWhiteSpace(text)) return;
        SetMode(InputMode.Clipboard);
        ClearInput();
        if (!testing) result.Present(activateWindow: !manual);
        // The 12,000-character limit is checked on the untrimmed text before anything is stored.
        if (text.Length > 12000) { result.Error("한 번에 12,000자까지 번역합니다. 텍스트를 나누어 복사해 주세요."); return; }
        lastText = text.Trim(); StartTranslation(false);
    }

    private void SaveSettings()
    {
        // Only I/O and access errors are caught. The settings stay in memory for this run and are
        // only reported as unsaved.
        try { store.Save(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tray.ShowBalloonTip(3000, "설정 저장 실패", "이번 실행에는 적용되지만 다음 실행에는 유지되지 않습니다.", ToolTipIcon.Warning);
        }
    }

    private void ShowSettings()
    {
        if (selecting) return;
        // Only one settings form exists at a time. A second request just activates it.
        if (prefs is { IsDisposed: false }) { prefs.Activate(); return; }
        // The callback returns null on success or an error message for the form to show. Nothing
        // is applied to the running state until both the hotkey and the save succeed.
        prefs = new SettingsForm(settings, next =>
        {
            // The pin state is owned by the result window through PinChanged, so the form's copy
            // is overridden.
            next = next with { AlwaysOnTop = settings.AlwaysOnTop };
            // The new hotkey is registered before saving. If registration fails, no setting is
            // changed.
            if (!hotkey.Register(next.Modifiers, next.Key)) return "이 단축키는 다른 프로그램에서 사용 중입니다. 다른 조합을 누르세요.";
            try
            {
                if (next.StartWithWindows != settings.StartWithWindows) SettingsStore.SetStartup(next.StartWithWindows);
                store.Save(next);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Rollback restores the old hotkey and, if it was changed, the old startup entry
                // before reporting the failure.
                _ = hotkey.Register(settings.Modifiers, settings.Key);
                try { if (next.StartWithWindows != settings.StartWithWindows) SettingsStore.SetStartup(settings.StartWithWindows); }
                catch { /* 롤백 실패도 원래 저장 실패 메시지로 처리 */ }
                return "설정을 저장하지 못했습니다. 폴더 권한을 확인해 주세요.";
            }
            bool languagesChanged = next.Source != settings.Source || next.Target != settings.Target;
            bool modeChanged = next.Mode != settings.Mode;
            if (modeChanged) { StopLive(); liveBounds = Rectangle.Empty; ClearInput(); }
            settings = next;
            if (!UpdateClipboardListener()) { clipboardPaused = true; UpdateClipboardListener(); }
            UpdateModeUi();
            if (modeChanged) result.Reset(settings.Mode, clipboardPaused);
            // Re-translates only when there is input. OCR runs again only if the cached OCR was
            // made for a different source than the new one.
            if (languagesChanged && (lastImage != null || lastText != null)) StartTranslation(ocrSource != next.Source);
            return null;
        });
        prefs.Show(result.Visible ? result : null); prefs.Activate();
    }

    private void CancelOperation()
    {
        // The generation moves on even when no operation is running, which invalidates any result
        // still awaiting.
        generation++;
        operation?.Cancel(); operation?.Dispose(); operation = null;
    }

    /// <summary>
    /// async void because it is started from UI events. Every exception is caught inside, and the
    /// finally block always clears selecting.
    /// </summary>
    private async void SelectArea()
    {
        if (selecting || exiting) return;
        StopLive();
        // The clipboard listener stays off while the overlay is open, and AcceptClipboard also
        // ignores copies during selection.
        selecting = true; UpdateClipboardListener();
        CancelOperation(); // 이 시점 이후 이전 결과는 수용하지 않음
        var wasVisible = result.Visible;
        var restorePrefs = prefs is { Visible: true };
        // The windows are hidden so they do not show up in the screenshot taken for the overlay.
        result.Hide(); prefs?.Hide();
        try
        {
            // The short delay gives the hidden windows time to leave the screen before the
            // capture.
            await Task.Delay(140);
            if (exiting) return;
            // VirtualScreen spans all monitors, and its origin can be negative when a monitor sits
            // left of or above the primary one.
            var bounds = SystemInformation.VirtualScreen;
            overlay = new SelectionOverlay(capture.Capture(bounds), bounds);
            using (overlay)
            {
                if (overlay.ShowDialog() != DialogResult.OK)
                {
                    if (wasVisible)
                    {
                        result.Show();
                        // On cancel, the earlier image is translated again without forcing OCR,
                        // since the cancellation above discarded any run that was in progress.
                        if (settings.Mode != InputMode.Live && lastImage != null) StartTranslation(false);
                    }
                    return;
                }
                lastImage?.Dispose();
                lastImage = overlay.SelectedImage;
                lastText = null; lastOcr = null; ocrSource = null;
                // After a successful selection the settings form is left hidden.
                restorePrefs = false;
                if (settings.Mode == InputMode.Live) StartLive(overlay.SelectedBounds);
                result.Sync(settings, clipboardPaused);
                result.Present(activateWindow: false);
            }
            // A new image always needs fresh OCR. Live mode leaves processing to the poll.
            if (settings.Mode != InputMode.Live) StartTranslation(true);
        }
        catch (Exception ex)
        { if (!exiting) MessageBox.Show(ex is UserError ? ex.Message : "화면을 선택하지 못했습니다. 다시 시도해 주세요.", "MelbeVan"); }
        finally
        {
            overlay = null; selecting = false;
            if (!exiting) UpdateClipboardListener();
            if (restorePrefs && prefs is { IsDisposed: false }) prefs.Show();
        }
    }

    private void StartTranslation(bool forceOcr) => _ = ProcessAsync(forceOcr);

    internal async Task ProcessAsync(bool forceOcr, bool livePass = false)
    {
        if ((lastImage == null && lastText == null) || exiting) return;
        processingCount++;
        CancelOperation();
        operation = new CancellationTokenSource();
        var token = operation.Token;
        var request = generation;
        var source = settings.Source;
        var target = settings.Target;
        var stopwatch = Stopwatch.StartNew();
        var usingText = lastText != null;
        // Text input never needs OCR. An image needs it when forced, when none is cached, or when
        // the cache was made for another source. For example, an unforced retry with the same
        // source reuses lastOcr.
        var needsOcr = !usingText && (forceOcr || lastOcr == null || ocrSource != source);
        if (!livePass) result.Busy(needsOcr ? "글자를 인식하고 있습니다…" : "번역하고 있습니다…", needsOcr);
        try
        {
            OcrResult recognized;
            if (usingText)
                recognized = new OcrResult(lastText!, 1f);
            else if (needsOcr)
            {
                // OCR works on a clone, so a later selection or poll disposing lastImage cannot
                // affect the running recognition.
                using var image = (Bitmap)lastImage!.Clone();
                recognized = await ocr.RecognizeAsync(image, source, token);
                if (request != generation || exiting) return;
                lastOcr = recognized; ocrSource = source;
            }
            else
                recognized = lastOcr!;
            // The NUL separators keep the language codes and the text from running together. A
            // live frame that changes without changing the recognized text, such as a moved
            // cursor, yields the same key and is skipped.
            var key = source + "\0" + target + "\0" + recognized.Text.Trim();
            if (livePass && key == liveTextKey) return;
            result.SetOriginal(recognized.Text);
            if (!livePass) result.Busy("번역하고 있습니다…");
            var t = await translator.TranslateAsync(recognized.Text, source, target, token);
            if (request != generation || exiting) return;
            // The key is recorded only after a successful live translation, so a failed pass is
            // retried on the next changed frame.
            if (settings.Mode == InputMode.Live) liveTextKey = key;
            result.SetReplyLanguage(t.DetectedLanguage);
            // Confidence under 0.65 is flagged as uncertain. Text input is given confidence 1, so
            // it is never flagged.
            result.Complete(t, $"{stopwatch.Elapsed.TotalSeconds:F1}초" + (livePass ? " · 실시간 감시 중" : ""), recognized.Confidence < 0.65f);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (request == generation && !exiting)
            {
                if (livePass)
                {
                    liveTextKey = null;
                    // In a live pass, a UserError containing the checked phrase keeps polling. Any
                    // other error stops live mode.
                    if (ex is not UserError || !ex.Message.Contains("글자를 찾지")) StopLive();
                }
                result.Error(ex is UserError ? ex.Message : "처리 중 오류가 발생했습니다. ‘재시도’를 누르거나 영역을 다시 선택해 주세요.");
            }
        }
        finally { processingCount--; }
    }

    internal void StartLive(Rectangle bounds)
    {
        // The fingerprint and key are reset so the first poll after starting always processes the
        // region.
        StopLive();
        liveBounds = bounds; liveFingerprint = null; liveTextKey = null; liveObscured = false;
        liveRunning = true; if (!testing) liveTimer.Start(); UpdateModeUi(); result.Notice("실시간 감시 중 · 1.5초 간격 · 중지 버튼으로 종료");
    }

    internal void StopLive()
    {
        liveTimer.Stop(); liveRunning = false;
        CancelOperation();
        // The UI update is skipped when the menu items have not been created yet.
        if (liveItem != null) UpdateModeUi();
    }

    private void ToggleLive()
    {
        if (liveRunning) { StopLive(); result.Notice("실시간 번역 중지 · 재개 또는 새 영역을 선택하세요."); return; }
        // With no region remembered, resuming starts a new selection. Otherwise the live timer
        // restarts and one poll runs at once.
        if (liveBounds.IsEmpty) { if (!testing) SelectArea(); }
        else { StartLive(liveBounds); _ = PollLiveAsync(); }
    }

    internal async Task PollLiveAsync()
    {
        // The timer ticks every 1.5 s but OCR and translation can take longer, so overlapping
        // ticks, running work, selection and shutdown all skip the tick.
        if (!liveRunning || livePolling || processingCount > 0 || selecting || exiting) return;
        livePolling = true;
        try
        {
            if (testing) { }
            else if (!SystemInformation.VirtualScreen.Contains(liveBounds))
            {
                StopLive(); result.Error("화면 구성이 변경되었습니다. 새 영역을 선택하세요."); return;
            }
            // If any of this app's visible, non-minimized windows overlaps the region, no capture
            // is taken, so the app never translates its own window. Polling resumes once the
            // window is moved.
            var userWindows = Application.OpenForms.Cast<Form>().Any(f => f.Visible &&
                f.WindowState != FormWindowState.Minimized && f.Bounds.IntersectsWith(liveBounds));
            if (userWindows)
            {
                liveObscured = true;
                result.Notice("선택 영역과 앱 창이 겹칩니다. 창을 직접 옮기면 감시를 계속합니다.");
                return;
            }
            if (liveObscured) { liveObscured = false; result.Notice("실시간 감시 중 · 1.5초 간격 · 중지 버튼으로 종료"); }
            using var frame = capture.Capture(liveBounds);
            var fingerprint = LiveFrame.Fingerprint(frame);
            if (fingerprint == liveFingerprint) return; // 동일 화면의 OCR 재작업 방지
            liveFingerprint = fingerprint;
            // The frame is disposed by its using, so lastImage keeps a clone of it.
            lastImage?.Dispose(); lastImage = (Bitmap)frame.Clone();
            lastText = null; lastOcr = null; ocrSource = null;
            // Awaiting here keeps livePolling set until the whole pass finishes.
            await ProcessAsync(true, livePass: true);
        }
        catch (Exception ex)
        {
            if (!exiting)
            { StopLive(); result.Error(ex is UserError ? ex.Message : "실시간 캡처에 실패했습니다. 재개하거나 영역을 다시 선택하세요."); }
        }
        finally { livePolling = false; }
    }

    private void CancelReply()
    {
        // Bumping replyGeneration makes any reply still awaiting discard its result.
        replyGeneration++;
        replyOperation?.Cancel(); replyOperation?.Dispose(); replyOperation = null;
    }

    internal async Task TranslateReplyAsync(string text, string target)
    {
        CancelReply();
        if (exiting) return;
        if (string.IsNullOrWhiteSpace(text)) { result.ReplyError("번역할 답변을 먼저 입력하세요."); return; }
        // The reply's source is detected automatically, so the target must be a concrete language
        // and not auto.
        if (string.IsNullOrWhiteSpace(target) || target == "auto") { result.ReplyError("원문을 먼저 번역하거나 답변 언어를 선택하세요."); return; }
        if (text.Length > 12000) { result.ReplyError("답변은 12,000자까지 입력할 수 있습니다."); return; }
        replyOperation = new CancellationTokenSource();
        var token = replyOperation.Token;
        var request = replyGeneration;
        result.ReplyBusy();
        try
        {
            // The reply is translated from auto-detected language into the chosen target,
            // independently of the main operation.
            var translation = await translator.TranslateAsync(text.Trim(), "auto", target, token);
            if (request == replyGeneration && !exiting) result.ReplyComplete(translation.Text);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (request == replyGeneration && !exiting)
                result.ReplyError(ex is UserError ? ex.Message : "답변을 번역하지 못했습니다. 다시 시도해 주세요.");
        }
    }

    protected override void ExitThreadCore()
    {
        // Setting exiting first makes pending continuations, polls, selections and clipboard
        // handlers return without touching disposed objects.
        exiting = true;
        StopLive();
        liveTimer.Dispose();
        CancelOperation();
        CancelReply();
        overlay?.Close();
        prefs?.Close();
        lastImage?.Dispose(); lastImage = null; lastText = null;
        clipboard.Dispose();
        hotkey.Dispose();
        tray.Visible = false;
        tray.Dispose();
        // The result window closes instead of hiding only once this flag is set. It is disposed last
        // among the UI because earlier steps still call into it.
        result.ExitAllowed = true;
        result.Close();
        result.Dispose();
        (translator as IDisposable)?.Dispose();
        (ocr as IDisposable)?.Dispose();
        // The base call ends the message loop, so Application.Run returns in Main.
        base.ExitThreadCore();
    }
}
