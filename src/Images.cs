/*
 * Decodes a card image, rejects multi-page TIFFs, applies its orientation value and shrinks it.
 * Open hands a file stream to Read, which checks frames, rotates the decoded image in place and
 * passes it to Scale. Scale copies it into a new RGB bitmap, so the result outlives the disposed
 * stream and image.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Wizytownik;

internal static class Images
{
    public static Bitmap Open(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream);
    }
    /// <summary>
    /// Only TIFFs with more than one page are rejected; single-page TIFFs and other formats pass.
    /// </summary>
    internal static void CheckFrames(Image image)
    {
        if (image.RawFormat.Guid == ImageFormat.Tiff.Guid
            && image.GetFrameCount(FrameDimension.Page) > 1)
        {
            throw new InvalidDataException("Ten TIFF ma kilka stron. Zapisz stronę z wybraną wizytówką jako osobny obraz.");
        }
    }
    public static Bitmap Read(Stream stream)
    {
        // The stream must be seekable; decoding always starts from its beginning.
        stream.Position = 0;
        using (Image decoded = Image.FromStream(stream, true, true))
        {
            CheckFrames(decoded);
            if (decoded.PropertyIdList.Contains(
                274))
            {
                byte[] orientation =
                    decoded.GetPropertyItem(
                        274).Value!;
                if (orientation.Length >= 2)
                {
                    // Indexed by the orientation value minus one, so values 1 to 8 map to these
                    // eight transforms.
                    RotateFlipType[] flips =
                    {
                        RotateFlipType.RotateNoneFlipNone,
                        RotateFlipType.RotateNoneFlipX,
                        RotateFlipType.Rotate180FlipNone,
                        RotateFlipType.Rotate180FlipX,
                        RotateFlipType.Rotate90FlipX,
                        RotateFlipType.Rotate90FlipNone,
                        RotateFlipType.Rotate270FlipX,
                        RotateFlipType.Rotate270FlipNone
                    };
                    int value = BitConverter.ToUInt16(
                        orientation, 0);
                    // Values outside 1 to 8 leave the image unrotated rather than failing.
                    if (value >= 1 && value <= 8)
                    {
                        // For example, a value of 6 selects index 5, Rotate90FlipNone.
                        decoded.RotateFlip(flips[value - 1]);
                    }
                }
            }
            return Scale(decoded, 6000);
        }
    }
    public static Bitmap Scale(Image image, int limit)
    {
        // The ratio is capped at 1, so images are only shrunk: 8000×4000 with a limit of 6000
        // gives 0.75 and 6000×3000.
        double ratio =
            Math.Min(1, (double)limit
              / Math.Max(image.Width, image.Height));
        // Math.Max keeps each side at least 1 pixel after rounding.
        Bitmap result = new Bitmap(Math.Max(1,
            (int)Math.Round(image.Width * ratio)),
            Math.Max(1, (int)Math.Round(image.Height * ratio)),
            PixelFormat.Format24bppRgb);
        using Graphics graphics =
            Graphics.FromImage(result);
        // Transparent areas end up white, because the target has no alpha channel.
        graphics.Clear(Color.White);
        graphics.InterpolationMode =
            InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(image, 0, 0, result.Width,
            result.Height);
        return result;
    }
}
