/*
 * Turns a bitmap into text with a confidence score by calling the Tesseract C library.
 * RecognizeAsync first converts the image to an enlarged gray byte array on the caller's thread.
 * Then, on a pool thread and under the lock, Load prepares the one shared engine for the requested
 * language data, and recognition runs under a monitor whose callback polls the cancellation token.
 * The engine handle and the name of its loaded data are state shared across calls, and Dispose
 * takes the same lock before it deletes the handle.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenLingo;

/// <summary>
/// Recognition on this computer through Tesseract's C API. One engine is kept and loaded again only
/// when the language data changes, since loading takes longer than reading a small region.
/// </summary>
sealed class LocalOcr : IOcrService, IDisposable
{
    const string Tesseract = "tesseract";
    [DllImport(Tesseract)] static extern IntPtr TessBaseAPICreate();
    [DllImport(Tesseract)] static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Tesseract)] static extern int TessBaseAPIInit3(IntPtr api, string? dataPath, string language);
    [DllImport(Tesseract)] static extern void TessBaseAPISetImage(IntPtr api, byte[] pixels, int width, int height, int bytesPerPixel, int bytesPerLine);
    [DllImport(Tesseract)] static extern void TessBaseAPISetSourceResolution(IntPtr api, int ppi);
    [DllImport(Tesseract)] static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Tesseract)] static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
    [DllImport(Tesseract)] static extern void TessDeleteText(IntPtr text);
    [DllImport(Tesseract)] static extern int TessBaseAPIMeanTextConf(IntPtr api);
    [DllImport(Tesseract)] static extern IntPtr TessMonitorCreate();
    [DllImport(Tesseract)] static extern void TessMonitorDelete(IntPtr monitor);
    [DllImport(Tesseract)] static extern void TessMonitorSetCancelFunc(IntPtr monitor, CancelFunc cancel);
    /// <summary>
    /// Tesseract calls this while it recognises, and a true result asks it to stop; I1 marshals the
    /// bool as a single byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.I1)] delegate bool CancelFunc(IntPtr cancelThis, int words);

    /// <summary>
    /// Guards api and loaded, so only one recognition or load uses the native engine at a time, and
    /// Dispose cannot delete the engine during a call.
    /// </summary>
    readonly object gate = new();
    IntPtr api;
    /// <summary>
    /// Name of the data the engine was last initialised with; null means it must be initialised
    /// before its next use.
    /// </summary>
    string? loaded;

    public Task<OcrResult> RecognizeAsync(Bitmap image, string source, CancellationToken token)
    {
        // An unknown code falls back to the first source, the automatic entry, whose data joins
        // the data of every target with '+'.
        var language = Language.Sources.FirstOrDefault(x => x.Code == source)?.OcrData ?? Language.Sources[0].OcrData;
        // Screen text is about half the height Tesseract reads best, so the image is enlarged first.
        int scale = image.Width * image.Height > 1_500_000 ? 1 : 2;
        // A 1000×1000 region (1,000,000 pixels) becomes 2000×2000, while a 1920×1080 one
        // (2,073,600) keeps its size. The conversion runs before Task.Run, so the bitmap is read
        // only on the calling thread.
        var (pixels, width, height) = Gray(image, scale);
        return Task.Run(() =>
        {
            lock (gate)
            {
                // A token cancelled while this call waited for the lock stops it here, before any
                // engine work.
                token.ThrowIfCancellationRequested();
                Load(language);
                TessBaseAPISetImage(api, pixels, width, height, 1, width);
                // The resolution grows with the scale, 96 or 192, so the stated resolution matches
                // the enlargement.
                TessBaseAPISetSourceResolution(api, 96 * scale);
                var monitor = TessMonitorCreate();
                // The delegate is held in a local and kept alive in finally, so it is not
                // collected while the native monitor may still call it.
                CancelFunc cancel = (_, _) => token.IsCancellationRequested;
                try
                {
                    TessMonitorSetCancelFunc(monitor, cancel);
                    int failed = TessBaseAPIRecognize(api, monitor);
                    // A cancel during recognition surfaces here as OperationCanceledException
                    // before the return code is judged, so a stopped run is not reported as a
                    // failure to recognise.
                    token.ThrowIfCancellationRequested();
                    if (failed != 0) throw new UserError("글자를 인식하지 못했습니다. 영역을 다시 선택해 주세요.");
                    var textPointer = TessBaseAPIGetUTF8Text(api);
                    // The native string is copied and then freed. Trimming makes an image without
                    // glyphs end up as an empty string.
                    var text = Utf8(textPointer).Trim();
                    TessDeleteText(textPointer);
                    if (text.Length == 0) throw new UserError("선택한 영역에서 글자를 찾지 못했습니다. 글자가 있는 영역을 선택해 주세요.");
                    // Tesseract's mean confidence runs from 0 to 100, and a negative value is
                    // clamped to 0; 87 becomes 0.87.
                    return new OcrResult(text, Math.Max(0, TessBaseAPIMeanTextConf(api)) / 100f);
                }
                finally { GC.KeepAlive(cancel); TessMonitorDelete(monitor); }
            }
        }, token);
    }

    void Load(string language)
    {
        // The engine is initialised again only when the data name changes, so repeated reads in
        // the same language skip the load.
        if (loaded == language) return;
        if (api == IntPtr.Zero) api = TessBaseAPICreate();
        // A tessdata folder beside the exe wins; otherwise Tesseract's own default path is used.
        var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tessdata");
        // Cleared before Init3, so a failed initialisation leaves no name behind and the next call
        // tries again.
        loaded = null;
        if (TessBaseAPIInit3(api, Directory.Exists(local) ? local : null, language) != 0)
            throw new UserError("글자 인식 데이터(" + language + ")를 불러오지 못했습니다. 언어 데이터가 설치되어 있는지 확인해 주세요.");
        loaded = language;
    }

    public void Dispose()
    {
        // Clearing loaded as well means any later call would create and initialise a fresh engine.
        lock (gate) { if (api != IntPtr.Zero) TessBaseAPIDelete(api); api = IntPtr.Zero; loaded = null; }
    }

    static (byte[] Pixels, int Width, int Height) Gray(Bitmap image, int scale)
    {
        int width = image.Width * scale, height = image.Height * scale;
        // Drawing into a 24-bit bitmap fixes the layout at three bytes per pixel (blue, green,
        // red), whatever format the source has.
        using var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(scaled))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(image, 0, 0, width, height);
        }
        var data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        // The buffer is one stride wide. The stride can exceed width×3 because rows are padded,
        // and only the first width×3 bytes of each row are read.
        var row = new byte[data.Stride];
        var gray = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
            // The weights 29, 150 and 77 for blue, green and red add up to 256, so the shift by 8
            // keeps the 0–255 range: white gives 255×256>>8 = 255.
            for (int x = 0; x < width; x++)
                gray[y * width + x] = (byte)((row[x * 3] * 29 + row[x * 3 + 1] * 150 + row[x * 3 + 2] * 77) >> 8);
        }
        scaled.UnlockBits(data);
        return (gray, width, height);
    }

    static string Utf8(IntPtr text)
    {
        if (text == IntPtr.Zero) return "";
        // The library returns a zero-terminated UTF-8 buffer, so the bytes are counted up to the
        // zero before they are copied.
        int length = 0;
        while (Marshal.ReadByte(text, length) != 0) length++;
        var bytes = new byte[length];
        Marshal.Copy(text, bytes, 0, length);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
