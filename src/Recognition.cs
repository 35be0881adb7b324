/*
 * Reads the text of a card image with the Windows OCR engine for Polish, falling back to the
 * user's profile languages. Read shrinks the image to the engine's size limit through
 * Images.Scale, hands its pixels over as a Bgra8 SoftwareBitmap and joins the recognised lines
 * with line feeds, in order. The caller keeps and disposes the bitmap; Read may run on a worker.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Wizytownik;

internal static class Recognition
{
    public static async Task<string> Read(Bitmap image)
    {
        OcrEngine engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("pl"))
            ?? OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("Brak rozpoznawania tekstu dla języka polskiego. Dodaj język polski z funkcją OCR w ustawieniach języka Windows.");
        byte[] pixels;
        int width, height;
        // Scale only shrinks, so its copy keeps small images as they are.
        using (Bitmap scaled = Images.Scale(image, (int)OcrEngine.MaxImageDimension))
        {
            width = scaled.Width; height = scaled.Height;
            // Format32bppArgb lays each pixel out as B, G, R, A with a stride of four bytes a pixel,
            // which is the Bgra8 layout.
            BitmapData data = scaled.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try { pixels = new byte[width * height * 4]; Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); }
            finally { scaled.UnlockBits(data); }
        }
        using SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, height);
        OcrResult result = await engine.RecognizeAsync(bitmap);
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }
}
