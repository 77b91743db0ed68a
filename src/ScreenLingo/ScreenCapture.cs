using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace ScreenLingo;

sealed class ScreenCapture : IScreenCapture
{
    public Bitmap Capture(Rectangle bounds)
    {
        var bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return bitmap;
    }
}

static class LiveFrame
{
    /// <summary>
    /// A hash of the pixels and the size, so a poll can tell an unchanged frame without OCR.
    /// </summary>
    public static string Fingerprint(Bitmap frame)
    {
        var data = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Rows are copied without the stride's padding, whose bytes are not part of the image.
            int row = frame.Width * 3;
            var pixels = new byte[row * frame.Height];
            for (int y = 0; y < frame.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * row, row);
            using var sha = SHA256.Create();
            return frame.Width + "x" + frame.Height + ":" + Convert.ToBase64String(sha.ComputeHash(pixels));
        }
        finally { frame.UnlockBits(data); }
    }
}
