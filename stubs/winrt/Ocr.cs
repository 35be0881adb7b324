/*
 * Stand-in, compiled off Windows only, for the Windows Runtime OCR members that Recognition calls
 * (Windows.Media.Ocr and Windows.Globalization.Language). The work is handed on to Debian's
 * tesseract: an engine exists for a language whose trained data tesseract lists, and
 * RecognizeAsync writes the picture to a temporary PNG, runs `tesseract <png> stdout -l <lang>+eng`
 * (the English data holds "@", which the Polish data lacks; an English engine keeps `eng` alone)
 * and makes one OcrLine of each non-empty output line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrLine
    {
        internal OcrLine(string text) { Text = text; }
        public string Text { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        private readonly string language;
        private OcrEngine(string language) { this.language = language == "eng" ? language : language + "+eng"; }

        public static uint MaxImageDimension => 10000;

        /// <summary>
        /// Tesseract names its trained data by ISO 639-2 codes, such as "pol" for the tag "pl".
        /// </summary>
        public static OcrEngine TryCreateFromLanguage(Windows.Globalization.Language language)
        {
            string code;
            try { code = CultureInfo.GetCultureInfo(language.LanguageTag).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { return null; }
            try { return Encoding.UTF8.GetString(Tool.Run("tesseract", "--list-langs")).Split('\n').Any(l => l.Trim() == code) ? new OcrEngine(code) : null; }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        public static OcrEngine TryCreateFromUserProfileLanguages() =>
            TryCreateFromLanguage(new Windows.Globalization.Language(CultureInfo.CurrentUICulture.Name));

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
        {
            string png = Path.Combine(Path.GetTempPath(), "wiz-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                using (var image = new Bitmap(bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.Format32bppArgb))
                {
                    var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    for (int y = 0; y < image.Height; y++) Marshal.Copy(bitmap.Pixels, y * image.Width * 4, data.Scan0 + y * data.Stride, image.Width * 4);
                    image.UnlockBits(data);
                    image.Save(png, ImageFormat.Png);
                }
                var lines = Encoding.UTF8.GetString(Tool.Run("tesseract", "\"" + png + "\" stdout -l " + language)).Split('\n')
                    .Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l)).ToList();
                return new OcrResult(lines);
            }
            finally { File.Delete(png); }
        });
    }
}
