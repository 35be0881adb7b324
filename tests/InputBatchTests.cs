/*
 * The input part of the batch job as OpenFiles and AddPhotos use it: a two-page PDF written here as
 * literal PDF text, a PNG and a photo become pages of one batch, each rendering at its own
 * proportions; files that are no single image or readable PDF are refused.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Wizytownik.Tests
{
    public class InputBatchTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wiz-input-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(folder, true); }

        /// <summary>
        /// Writes a PDF with one empty page for each media box, in points, and a correct xref.
        /// </summary>
        private string WritePdf(string name, params string[] mediaBoxes)
        {
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", mediaBoxes.Select((b, i) => (i + 3) + " 0 R")) + "] /Count " + mediaBoxes.Length + " >>" }
                .Concat(mediaBoxes.Select(b => "<< /Type /Page /Parent 2 0 R /MediaBox [" + b + "] >>")).ToArray();
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++) { offsets[i] = pdf.Length; pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        private string WriteImage(string name, int width, int height, ImageFormat format)
        {
            string path = Path.Combine(folder, name);
            using (var image = new Bitmap(width, height)) image.Save(path, format);
            return path;
        }

        /// <summary>
        /// Writes a little-endian TIFF of two 1x1 grey pages: each IFD holds eight entries and the
        /// next IFD's offset, followed by its pixel and a pad byte.
        /// </summary>
        private string WriteTwoPageTiff(string name)
        {
            string path = Path.Combine(folder, name);
            using var tiff = new BinaryWriter(File.Create(path));
            tiff.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
            tiff.Write(8);
            for (int page = 0; page < 2; page++)
            {
                int ifd = 8 + page * 104;
                tiff.Write((short)8);
                foreach (var (tag, type, value) in new (short, short, int)[] { (256, 3, 1), (257, 3, 1), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, ifd + 102), (278, 3, 1), (279, 4, 1) })
                {
                    tiff.Write(tag); tiff.Write(type); tiff.Write(1); tiff.Write(value);
                }
                tiff.Write(page == 0 ? ifd + 104 : 0);
                tiff.Write((short)128);
            }
            return path;
        }

        [Fact]
        public void PdfPagesImageAndPhotoBecomePagesThatRender()
        {
            string pdf = WritePdf("oferta.pdf", "0 0 288 144", "0 0 144 216");
            string png = WriteImage("wizytówka.png", 90, 50, ImageFormat.Png);
            byte[] jpeg;
            using (var photo = new Bitmap(30, 40)) using (var raw = new MemoryStream()) { photo.Save(raw, ImageFormat.Jpeg); jpeg = raw.ToArray(); }

            using var batch = new InputBatch();
            batch.Add(pdf);
            batch.Add(png);
            batch.AddPhoto("Kamera 3.jpg", jpeg);

            Assert.Equal(3, batch.FileCount);
            Assert.Equal(new[] { "oferta.pdf · strona 1", "oferta.pdf · strona 2", "wizytówka.png", "Kamera 3.jpg" }, batch.Pages.Select(p => p.Label));
            Assert.Equal(new[] { 1, 2, 1, 1 }, batch.Pages.Select(p => p.Number));
            Assert.Equal(new[] { 2, 2, 1, 1 }, batch.Pages.Select(p => p.FilePages));
            Assert.Equal(new[] { 1, 1, 2, 3 }, batch.Pages.Select(p => p.FileNumber));
            Assert.Equal(new[] { pdf, pdf, png, "Kamera 3.jpg" }, batch.Pages.Select(p => p.Path));
            Assert.NotNull(batch.Pages[0].Pdf);
            Assert.Same(batch.Pages[0].Pdf, batch.Pages[1].Pdf);
            Assert.Null(batch.Pages[2].Pdf);
            Assert.Null(batch.Pages[3].Pdf);

            // PDF pages at 300 dpi: 288x144 points of 1/72 inch give 1200x600 pixels.
            var sizes = new[] { new Size(1200, 600), new Size(600, 900), new Size(90, 50), new Size(30, 40) };
            for (int i = 0; i < sizes.Length; i++)
            {
                using Bitmap first = batch.Pages[i].Render();
                using Bitmap second = batch.Pages[i].Render();
                Assert.Equal(sizes[i], first.Size);
                Assert.NotSame(first, second);
            }
        }

        [Fact]
        public void FilesThatAreNoSingleImageOrReadablePdfAreRefused()
        {
            var batch = new InputBatch();

            // Another kind of file is refused when added, so it gives no page.
            string text = Path.Combine(folder, "notatki.txt");
            File.WriteAllText(text, "Anna Nowak");
            Assert.Throws<NotSupportedException>(() => batch.Add(text));

            // A damaged PDF cannot be opened, so it gives no page either.
            string damaged = Path.Combine(folder, "uszkodzony.pdf");
            File.WriteAllText(damaged, "%PDF-1.4\nto nie jest dokument\n");
            Assert.ThrowsAny<Exception>(() => batch.Add(damaged));

            Assert.Equal(0, batch.FileCount);
            Assert.Empty(batch.Pages);

            // A multi-page TIFF is a page of its own, refused by Images when it is rendered.
            string tiff = WriteTwoPageTiff("skany.tif");
            batch.Add(tiff);
            var refused = Assert.Throws<InvalidDataException>(() => batch.Pages[0].Render());
            Assert.Contains("kilka stron", refused.Message);
        }
    }
}
