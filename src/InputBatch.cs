/*
 * Holds the files of one batch as pages: an image file gives one page, a PDF one page for each of
 * its pages, a photo one page from its bytes. Add opens a PDF for its page count and only notes
 * an image's path; Render decodes the page anew on every call through Images, so every page
 * passes the same checks and size limit, and a multi-page TIFF is refused when its page is
 * rendered. PDF pages are rendered through Windows.Data.Pdf at 300 dpi, which suits OCR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Wizytownik;

internal sealed class InputBatch : IDisposable
{
    public List<InputPage> Pages { get; } = new List<InputPage>();
    /// <summary>
    /// Files that could not be added, each as its path and the message; OpenFiles fills it.
    /// </summary>
    public List<string> Issues { get; } = new List<string>();
    public int FileCount { get; private set; }

    public void Add(string path)
    {
        string name = Path.GetFileName(path);
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".jpg": case ".jpeg": case ".png": case ".bmp": case ".tif": case ".tiff":
                Pages.Add(new InputPage { Name = name, Path = path, Number = 1, FilePages = 1, FileNumber = FileCount + 1 });
                break;
            case ".pdf":
                // A password-protected or damaged PDF throws here, before any page is added.
                StorageFile file = StorageFile.GetFileFromPathAsync(path).GetAwaiter().GetResult();
                PdfDocument pdf = PdfDocument.LoadFromFileAsync(file).GetAwaiter().GetResult();
                for (int i = 1; i <= pdf.PageCount; i++)
                    Pages.Add(new InputPage { Name = name, Path = path, Number = i, FilePages = (int)pdf.PageCount, FileNumber = FileCount + 1, Pdf = pdf });
                break;
            default:
                throw new NotSupportedException("Nieobsługiwany typ pliku. Wybierz obraz (JPG, PNG, BMP, TIFF) albo dokument PDF.");
        }
        FileCount++;
    }

    /// <summary>
    /// The name stands in for the path, since a photo has no file.
    /// </summary>
    public void AddPhoto(string name, byte[] jpeg)
    {
        Pages.Add(new InputPage { Name = name, Path = name, Number = 1, FilePages = 1, FileNumber = FileCount + 1, Picture = jpeg });
        FileCount++;
    }

    /// <summary>
    /// A PdfDocument has no Close in the Windows Runtime, so dropping the pages releases the
    /// documents and photo bytes they hold.
    /// </summary>
    public void Dispose() { Pages.Clear(); }
}

internal sealed class InputPage
{
    public string Name, Path;
    /// <summary>
    /// Number is the page within its file and FileNumber the file within the batch, both from 1.
    /// </summary>
    public int Number, FilePages, FileNumber;
    /// <summary>
    /// The document of a PDF page; null for images and photos.
    /// </summary>
    public PdfDocument Pdf;
    /// <summary>
    /// The encoded picture of a photo page; null for pages read from files.
    /// </summary>
    public byte[] Picture;

    /// <summary>
    /// For example "oferta.pdf · strona 2"; images and photos show the name alone.
    /// </summary>
    public string Label => Pdf == null ? Name : Name + " · strona " + Number;

    /// <summary>
    /// Returns a new bitmap on each call, which the caller disposes; it runs on worker threads.
    /// </summary>
    public Bitmap Render()
    {
        if (Picture != null)
        {
            using var picture = new MemoryStream(Picture);
            return Images.Read(picture);
        }
        if (Pdf == null) return Images.Open(Path);
        using PdfPage page = Pdf.GetPage((uint)(Number - 1));
        // Size is in units of 1/96 inch, so 300/96 gives 300 dpi. Example: an A4 page of
        // 793.7x1122.5 units renders as 2480x3508 pixels.
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Round(page.Size.Width * 300 / 96),
            DestinationHeight = (uint)Math.Round(page.Size.Height * 300 / 96)
        };
        using var output = new InMemoryRandomAccessStream();
        page.RenderToStreamAsync(output, options).GetAwaiter().GetResult();
        using Stream png = output.AsStream();
        return Images.Read(png);
    }
}
