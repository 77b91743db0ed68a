/*
 * Builds WinForms controls with one shared palette, font and sizing, and assembles the about
 * dialog from them. A form calls Style to set its title, font, DPI scaling, client size and
 * centred placement, then lays out its children in a single-column table from Stack. Language
 * combos hold Language objects themselves, so each entry shows its ToString text and Select finds
 * an entry by its Code.
 */
namespace ScreenLingo;

/// <summary>
/// The shared look of every window, so the forms only describe their layout.
/// </summary>
static class Ui
{
    public static readonly Color Primary = Color.FromArgb(37, 99, 235);
    public static readonly Color Muted = Color.FromArgb(100, 110, 125);

    // Malgun Gothic is the Korean system font on Windows; where it is missing the platform falls
    // back to its own font that holds Hangul.
    public static Font Font(float size, bool bold) => new("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular);

    public static void Style(Form form, string title, Size clientSize)
    {
        form.Text = title;
        form.Font = Font(10, false);
        form.AutoScaleMode = AutoScaleMode.Dpi;
        // ClientSize excludes borders and title bar, so the size passed is the space left for the
        // layout.
        form.ClientSize = clientSize;
        form.BackColor = Color.FromArgb(248, 249, 251);
        form.StartPosition = FormStartPosition.CenterScreen;
    }

    public static RowStyle Fixed(float height) => new(SizeType.Absolute, height);

    /// <summary>
    /// Each RowStyle becomes one row in the order given, so RowCount matches the number of styles
    /// passed.
    /// </summary>
    public static TableLayoutPanel Stack(params RowStyle[] rows)
    {
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = rows.Length };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var row in rows) table.RowStyles.Add(row);
        return table;
    }

    public static Label Label(string text, float size, bool bold) =>
        new() { Text = text, Font = Font(size, bold), AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

    public static ComboBox Combo() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };

    public static Button Button(string text, bool primary) => new()
    {
        Text = text, AutoSize = true, MinimumSize = new Size(84, 30), Padding = new Padding(6, 0, 6, 0),
        FlatStyle = FlatStyle.Flat, BackColor = primary ? Primary : Color.White, ForeColor = primary ? Color.White : Color.Black,
    };

    public static ComboBox Languages(IEnumerable<Language> languages, string selectedCode)
    {
        var combo = Combo();
        combo.Items.AddRange(languages.Cast<object>().ToArray());
        Select(combo, selectedCode);
        return combo;
    }

    /// <summary>Selects the language with that code, or the first one when none has it.</summary>
    public static void Select(ComboBox combo, string code) =>
        combo.SelectedIndex = Math.Max(0, combo.Items.Cast<Language>().ToList().FindIndex(x => x.Code == code));
}

sealed class AboutForm : Form
{
    public AboutForm()
    {
        Ui.Style(this, "MelbeVan · 앱 정보", new(400, 230));
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        // The rows are a fixed 36 for the title, a middle row that takes all remaining height, and
        // a fixed 36 for the button, matching the row indexes 0, 1 and 2 used below.
        var table = Ui.Stack(Ui.Fixed(36), new RowStyle(SizeType.Percent, 100), Ui.Fixed(36));
        table.Padding = new Padding(16);
        table.Controls.Add(Ui.Label("MelbeVan " + typeof(AboutForm).Assembly.GetName().Version.ToString(3), 13, true), 0, 0);
        var text = Ui.Label("화면 글자 인식(OCR)은 이 컴퓨터에서만 실행됩니다.\n번역할 텍스트는 Google 번역 서비스로 전송됩니다.", 10, false);
        // With AutoSize off, the label fills its cell and wraps both lines inside the middle row
        // rather than sizing to its text.
        text.AutoSize = false; text.TextAlign = ContentAlignment.TopLeft;
        table.Controls.Add(text, 0, 1);
        // Clearing the Fill dock set by the helper lets the Right anchor keep the button at its
        // own size against the cell's right edge.
        var close = Ui.Button("닫기", true); close.Anchor = AnchorStyles.Right; close.Dock = DockStyle.None;
        // As the CancelButton, it is also pressed by Escape, so that key closes the dialog too.
        close.Click += (_, _) => Close(); CancelButton = close;
        table.Controls.Add(close, 0, 2);
        Controls.Add(table);
    }
}
