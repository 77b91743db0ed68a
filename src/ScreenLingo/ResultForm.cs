/*
 * Lays out the main window as an eleven-row table: mode, action and language controls, boxes for
 * the recognised original and its translation, a status line, and a reply area. The user's actions
 * on the controls become events for the owner. The owner pushes results, errors and settings back
 * through the public methods, which write to the controls directly. The status line holds one
 * message at a time, in a muted or an error colour. A close by the user only hides the window,
 * unless ExitAllowed is set.
 */
namespace ScreenLingo;

/// <summary>
/// The main window. Its events are raised only by the user's own use of a control; the program
/// sets values through Sync and the other methods without raising them, so TrayApplication never
/// hears back what it has just set.
/// </summary>
sealed class ResultForm : Form
{
    /// <summary>
    /// A single red serves errors and low-confidence warnings, both in the status line and in the
    /// reply result.
    /// </summary>
    static readonly Color ErrorColor = Color.FromArgb(185, 28, 28);
    readonly Action<string> copy;
    readonly ComboBox mode = Ui.Combo(), source, target, replyLanguage;
    readonly Button capture = Ui.Button("영역 선택", true), live = Ui.Button("실시간 중지", false), settingsButton = Ui.Button("설정", false),
        retry = Ui.Button("다시 시도", false), copyButton = Ui.Button("번역 복사", false), replyButton = Ui.Button("답변 번역", true);
    readonly CheckBox pause = Toggle("복사 중지"), pin = Toggle("항상 위");
    readonly TextBox original = Box(true), translation = Box(true), reply = Box(false), replyResult = Box(true);
    readonly Label status = Ui.Label("", 9.5f, false);
    /// <summary>
    /// Set while the program clears the reply box, so its TextChanged handler does not report the
    /// change as a user edit.
    /// </summary>
    bool quiet;

    public event Action? CaptureRequested, SettingsRequested, LiveRequested, ReplyInvalidated, RetryRequested, HiddenByUser;
    public event Action<InputMode>? ModeChanged;
    public event Action<bool>? PauseChanged, PinChanged;
    public event Action<string, string>? ReplyRequested;
    public event Action<string>? SourceChanged, TargetChanged;
    public bool ExitAllowed { get; set; }

    public ResultForm(AppSettings settings, Action<string> copy)
    {
        // copy receives the translation text when the copy button is used; the form only hands the
        // text over and reports success.
        this.copy = copy;
        Ui.Style(this, "MelbeVan", new(640, 720));
        MinimumSize = new Size(460, 560);
        mode.Items.AddRange(new object[] { "사각형 선택", "클립보드 자동 번역", "실시간 영역 번역" });
        source = Ui.Languages(Language.Sources, settings.Source);
        target = Ui.Languages(Language.Targets, settings.Target);
        replyLanguage = Ui.Languages(Language.Targets, "");
        // No reply language is selected at first, so a reply request sends an empty code until
        // SetReplyLanguage or the user picks one.
        replyLanguage.SelectedIndex = -1;
        foreach (var combo in new[] { mode, source, target, replyLanguage }) { combo.Dock = DockStyle.None; combo.Width = 150; }
        status.AutoSize = false; status.ForeColor = Ui.Muted;
        // Eleven rows: fixed heights hold controls and labels, while the original and translation
        // boxes split the remaining height 40 to 60 as the window grows.
        var table = Ui.Stack(Ui.Fixed(40), Ui.Fixed(40), Ui.Fixed(26), new RowStyle(SizeType.Percent, 40), Ui.Fixed(34),
            new RowStyle(SizeType.Percent, 60), Ui.Fixed(48), Ui.Fixed(26), Ui.Fixed(64), Ui.Fixed(40), Ui.Fixed(64));
        table.Padding = new Padding(12);
        table.Controls.Add(Row(mode, capture, live, pause, pin, settingsButton), 0, 0);
        table.Controls.Add(Row(source, new Label { Text = "→", AutoSize = true, Margin = new Padding(3, 8, 3, 0) }, target, retry), 0, 1);
        table.Controls.Add(Ui.Label("원문", 10, true), 0, 2);
        table.Controls.Add(original, 0, 3);
        table.Controls.Add(Row(Ui.Label("번역", 10, true), copyButton), 0, 4);
        table.Controls.Add(translation, 0, 5);
        table.Controls.Add(status, 0, 6);
        table.Controls.Add(Ui.Label("답변 (입력한 글을 원문 언어로 번역)", 10, true), 0, 7);
        table.Controls.Add(reply, 0, 8);
        table.Controls.Add(Row(replyLanguage, replyButton), 0, 9);
        table.Controls.Add(replyResult, 0, 10);
        Controls.Add(table);

        // SelectionChangeCommitted and Click fire only for the user's own changes.
        mode.SelectionChangeCommitted += (_, _) => ModeChanged?.Invoke((InputMode)mode.SelectedIndex);
        // The cast relies on the picker holding Language items, and the event carries only the
        // code, such as "zh-CN".
        source.SelectionChangeCommitted += (_, _) => SourceChanged?.Invoke(((Language)source.SelectedItem!).Code);
        target.SelectionChangeCommitted += (_, _) => TargetChanged?.Invoke(((Language)target.SelectedItem!).Code);
        replyLanguage.SelectionChangeCommitted += (_, _) => ReplyInvalidated?.Invoke();
        // TextChanged also fires when the program edits the box, so only this handler checks the
        // quiet flag.
        reply.TextChanged += (_, _) => { if (!quiet) ReplyInvalidated?.Invoke(); };
        capture.Click += (_, _) => CaptureRequested?.Invoke();
        live.Click += (_, _) => LiveRequested?.Invoke();
        settingsButton.Click += (_, _) => SettingsRequested?.Invoke();
        retry.Click += (_, _) => RetryRequested?.Invoke();
        pause.Click += (_, _) => PauseChanged?.Invoke(pause.Checked);
        // TopMost changes at once on the click, before the owner hears of it and can save it.
        pin.Click += (_, _) => { TopMost = pin.Checked; PinChanged?.Invoke(pin.Checked); };
        // When the translation is empty, nothing is copied and no notice appears.
        copyButton.Click += (_, _) => { if (translation.TextLength > 0) { copy(translation.Text); Notice("번역을 클립보드에 복사했습니다."); } };
        // With no reply language selected the code is an empty string, and it is left to the owner
        // to reject it.
        replyButton.Click += (_, _) => ReplyRequested?.Invoke(reply.Text, (replyLanguage.SelectedItem as Language)?.Code ?? "");
        // Sync comes first, setting the pickers and toggles from the saved settings. Reset then
        // empties the boxes and shows the hint for the saved mode.
        Sync(settings, false);
        Reset(settings.Mode, false);
    }

    static CheckBox Toggle(string text) => new() { Text = text, Appearance = Appearance.Button, AutoSize = true, MinimumSize = new Size(70, 30), TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.Flat, FlatAppearance = { CheckedBackColor = Color.FromArgb(219, 234, 254) } };

    static TextBox Box(bool readOnly) => new() { Multiline = true, ReadOnly = readOnly, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White, Font = Ui.Font(11, false) };

    static FlowLayoutPanel Row(params Control[] controls)
    {
        // With WrapContents off, each toolbar stays on a single line.
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        // Labels are undocked so that they keep their natural size inside the flow.
        foreach (var control in controls) { if (control is Label label) label.Dock = DockStyle.None; row.Controls.Add(control); }
        return row;
    }

    // TextBox breaks lines only at CR LF, while OCR and the service give bare LF.
    static string Lines(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    /// <summary>
    /// Every status message passes through here, so the colour always changes together with the
    /// text.
    /// </summary>
    void Status(string text, Color color) { status.Text = text; status.ForeColor = color; }

    public void Present(bool activateWindow)
    {
        // A minimised window is restored as well. Activation is optional, so a result can appear
        // without taking focus.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (activateWindow) Activate();
    }

    public void Sync(AppSettings settings, bool paused)
    {
        // The picker's index equals the InputMode value, the same mapping the ModeChanged handler
        // uses in the other direction.
        mode.SelectedIndex = (int)settings.Mode;
        Ui.Select(source, settings.Source);
        Ui.Select(target, settings.Target);
        pin.Checked = TopMost = settings.AlwaysOnTop;
        pause.Checked = paused;
        pause.Text = paused ? "복사 재개" : "복사 중지";
        // The pause toggle works only outside Live mode and the live button only inside it, so
        // exactly one of the two is enabled.
        pause.Enabled = settings.Mode != InputMode.Live;
        live.Enabled = settings.Mode == InputMode.Live;
    }

    /// <summary>
    /// There are three labels: a running watch offers to stop, a stopped watch with a region offers
    /// to resume, and with no region yet the button offers to pick one.
    /// </summary>
    public void LiveState(bool running, bool hasRegion) =>
        live.Text = running ? "실시간 중지" : hasRegion ? "실시간 재개" : "감시 영역 선택";

    public void Reset(InputMode inputMode, bool paused)
    {
        original.Clear(); translation.Clear();
        // Clipboard mode falls to the last arm, where the paused flag chooses between the paused
        // hint and the usual one.
        Status(inputMode switch
        {
            InputMode.Area => "‘영역 선택’이나 단축키로 번역할 화면 영역을 드래그하세요.",
            InputMode.Live => "‘감시 영역 선택’으로 영역을 지정하면 1.5초마다 바뀐 글자를 번역합니다.",
            _ => paused ? "클립보드 자동 번역 일시정지 중 · ‘복사 재개’로 다시 시작합니다." : "다른 프로그램에서 텍스트를 복사하면 자동으로 번역합니다.",
        }, Ui.Muted);
    }

    public void Notice(string message) => Status(message, Ui.Muted);

    public void Error(string message) => Status(message, ErrorColor);

    public void Busy(string message, bool ocr = false)
    {
        // Only a new OCR run clears the original, because a retranslation keeps the same source
        // text on show.
        if (ocr) original.Clear();
        translation.Clear();
        Status(message, Ui.Muted);
    }

    /// <summary>
    /// Both "a\nb" and "a\r\nb" become "a\r\nb"; the first Replace keeps an existing CR LF from
    /// turning into CR CR LF.
    /// </summary>
    public void SetOriginal(string text) => original.Text = Lines(text);

    public void Complete(Translation result, string elapsed, bool lowConfidence)
    {
        translation.Text = Lines(result.Text);
        // A code not in the list is shown as it is, so a detected "fr" reads "fr".
        var detected = Language.Sources.FirstOrDefault(x => x.Code == result.DetectedLanguage)?.Name ?? result.DetectedLanguage;
        // A low-confidence result turns the whole line the error colour, even though the
        // translation itself succeeded.
        Status(elapsed + " · 감지 언어: " + detected + (lowConfidence ? " · ⚠ 인식 신뢰도가 낮습니다. 원문을 확인하세요." : ""),
            lowConfidence ? ErrorColor : Ui.Muted);
    }

    // The reply goes back into the original's language, so the detected language is preselected.
    public void SetReplyLanguage(string code)
    {
        // A code that is not a target, such as "auto" or an unlisted language, leaves the current
        // choice unchanged.
        if (Language.Targets.Any(x => x.Code == code)) Ui.Select(replyLanguage, code);
    }

    /// <summary>
    /// Each reply state sets both the colour and the text, so an earlier error colour never stays
    /// on a new result.
    /// </summary>
    public void ReplyBusy() { replyResult.ForeColor = Ui.Muted; replyResult.Text = "답변을 번역하고 있습니다…"; }

    public void ReplyComplete(string text) { replyResult.ForeColor = Color.Black; replyResult.Text = Lines(text); }

    public void ReplyError(string message) { replyResult.ForeColor = ErrorColor; replyResult.Text = message; }

    public void ClearReply()
    {
        // quiet is raised only around the Clear that would fire TextChanged.
        quiet = true; reply.Clear(); quiet = false;
        replyResult.Clear();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing only hides the window while the tray program runs on.
        if (!ExitAllowed && e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling keeps the form and its controls alive, so Present can show the window
            // again later.
            e.Cancel = true;
            Hide();
            HiddenByUser?.Invoke();
        }
        // The base handler runs in both branches, so FormClosing subscribers see the cancel flag.
        base.OnFormClosing(e);
    }
}
