/*
 * Shows a captured desktop image on a borderless, topmost form that covers the whole desktop, dims
 * it, and lets the user drag out a rectangle with the left button. The mouse handlers keep anchor
 * and current in client coordinates and repaint on each change. On release the rectangle is
 * clamped, cropped and returned with OK. Escape closes the form with Cancel.
 */
using System.Drawing.Imaging;

namespace ScreenLingo;

sealed class SelectionOverlay : Form
{
    const int WM_DPICHANGED = 0x02E0;

    readonly Bitmap snapshot;
    readonly Rectangle desktop;
    Point anchor;
    Point current;
    bool dragging;
    public Rectangle SelectedBounds { get; private set; }
    public Bitmap SelectedImage { get; private set; } = null!;

    public SelectionOverlay(Bitmap snapshot, Rectangle desktop)
    {
        this.snapshot = snapshot;
        this.desktop = desktop;
        Font = Ui.Font(11f, true);
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = desktop;
        TopMost = true;
        ShowInTaskbar = false;
        // Mono's double buffer never reaches the screen for this form, so it is kept for Windows only.
        DoubleBuffered = Type.GetType("Mono.Runtime") is null;
        KeyPreview = true;
        Cursor = Cursors.Cross;
        AccessibleName = "번역할 영역 선택";
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Bounds = desktop;
        Activate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The client origin sits at the desktop origin, so snapshot pixel (x, y) lines up with
        // client point (x, y).
        e.Graphics.DrawImageUnscaled(snapshot, 0, 0);
        using var dim = new SolidBrush(Color.FromArgb(115, 13, 20, 30));
        e.Graphics.FillRectangle(dim, ClientRectangle);
        var sel = Geometry.Selection(anchor, current);
        if (dragging && sel.Width > 0 && sel.Height > 0)
        {
            // Using the same rectangle as source and destination redraws the undimmed pixels over
            // the dim layer.
            e.Graphics.DrawImage(snapshot, sel, sel, GraphicsUnit.Pixel);
            using var pen = new Pen(Ui.Primary, 2f);
            e.Graphics.DrawRectangle(pen, sel);
        }
        var cursor = PointToClient(Cursor.Position);
        var activeScreen = Screen.FromPoint(Cursor.Position).Bounds;
        // Subtracting the desktop origin turns screen coordinates into client ones. For example, a
        // screen at (1920, 0) on a desktop starting at (0, 0) puts the prompt at (1944, 24).
        var prompt = new Rectangle(activeScreen.X - desktop.X + 24, activeScreen.Y - desktop.Y + 24,
            Math.Min(470, activeScreen.Width - 48), 48);
        using var promptBack = new SolidBrush(Color.FromArgb(240, 49, 34, 23));
        e.Graphics.FillRectangle(promptBack, prompt);
        TextRenderer.DrawText(e.Graphics, "드래그해서 번역할 영역 선택  ·  Esc 취소", Font, prompt, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        anchor = current = e.Location;
        dragging = true;
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Clamps to the client area, so e.X = -10 becomes 0.
        current = new Point(Math.Max(0, Math.Min(e.X, Width)), Math.Max(0, Math.Min(e.Y, Height)));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (!dragging || e.Button != MouseButtons.Left) return;
        current = new Point(Math.Max(0, Math.Min(e.X, Width)), Math.Max(0, Math.Min(e.Y, Height)));
        dragging = false;
        Capture = false;
        // The intersection keeps the crop inside the bitmap. Anything under 5 px on either side
        // counts as a click, and the overlay stays open.
        var rel = Rectangle.Intersect(Geometry.Selection(anchor, current),
            new Rectangle(Point.Empty, snapshot.Size));
        if (rel.Width < 5 || rel.Height < 5) { Invalidate(); return; }
        // Adds the desktop origin back, so a desktop at (-1920, 0) with rel.X = 100 gives X =
        // -1820.
        SelectedBounds = new Rectangle(rel.X + desktop.X, rel.Y + desktop.Y, rel.Width, rel.Height);
        SelectedImage = snapshot.Clone(rel, PixelFormat.Format24bppRgb);
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        base.OnKeyDown(e);
    }

    protected override void WndProc(ref Message m)
    {
        // Ignore DPI changes so the overlay keeps covering the whole desktop unscaled.
        if (m.Msg == WM_DPICHANGED)
            return;
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            snapshot.Dispose();
        base.Dispose(disposing);
    }
}
