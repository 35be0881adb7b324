/*
 * Stand-in, compiled off Windows only, for the Windows Runtime PDF members that InputBatch calls
 * (Windows.Data.Pdf), with the storage and stream members they need: StorageFile,
 * InMemoryRandomAccessStream and its AsStream extension, and Windows.Foundation.Size. The work is
 * handed on to Debian's poppler-utils: LoadFromFileAsync reads the page count from `pdfinfo`,
 * GetPage the page size and rotation from `pdfinfo -f n -l n`, and RenderToStreamAsync writes the
 * PNG of `pdftoppm -png -cropbox -f n -l n -scale-to-x w -scale-to-y h` into the stream. A file
 * that poppler cannot open, such as a damaged or password-protected PDF, throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        private StorageFile(string path) { Path = path; }
        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path) => Task.FromResult(new StorageFile(path));
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly MemoryStream Data = new MemoryStream();
        public void Dispose() => Data.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => ((InMemoryRandomAccessStream)windowsRuntimeStream).Data;
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }

    public sealed class PdfDocument
    {
        private readonly string path;
        private PdfDocument(string path, uint pageCount) { this.path = path; PageCount = pageCount; }
        public uint PageCount { get; }

        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) => Task.Run(() =>
        {
            string info = Encoding.UTF8.GetString(Tool.Run("pdfinfo", "\"" + file.Path + "\""));
            return new PdfDocument(file.Path, uint.Parse(Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline).Groups[1].Value));
        });

        /// <summary>
        /// pdfinfo gives the crop box in points of 1/72 inch and the rotation apart; Size is in
        /// units of 1/96 inch and already turned, as pdftoppm renders it.
        /// </summary>
        public PdfPage GetPage(uint pageIndex)
        {
            uint number = pageIndex + 1;
            string info = Encoding.UTF8.GetString(Tool.Run("pdfinfo", "-f " + number + " -l " + number + " \"" + path + "\""));
            Match size = Regex.Match(info, @"size:\s+([\d.]+) x ([\d.]+) pts");
            double width = double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72;
            double height = double.Parse(size.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72;
            bool turned = int.Parse(Regex.Match(info, @"rot:\s+(\d+)").Groups[1].Value) % 180 == 90;
            return new PdfPage(path, number, turned ? new Windows.Foundation.Size(height, width) : new Windows.Foundation.Size(width, height));
        }
    }

    public sealed class PdfPage : IDisposable
    {
        private readonly string path;
        private readonly uint number;
        internal PdfPage(string path, uint number, Windows.Foundation.Size size) { this.path = path; this.number = number; Size = size; }
        public Windows.Foundation.Size Size { get; }

        public Task RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options) => Task.Run(() =>
        {
            byte[] png = Tool.Run("pdftoppm", "-png -cropbox -f " + number + " -l " + number + " -scale-to-x " + options.DestinationWidth
                + " -scale-to-y " + options.DestinationHeight + " \"" + path + "\"");
            ((InMemoryRandomAccessStream)outputStream).Data.Write(png, 0, png.Length);
        });

        public void Dispose() { }
    }
}
