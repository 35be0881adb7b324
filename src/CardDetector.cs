/*
 * Proposes one frame per business card on a scanned sheet or photo. Detect works on a shrunken
 * copy: it takes the background colour from the copy's border, marks the pixels that differ from
 * it, joins marks lying close together into regions, keeps the regions of card size and returns
 * their bounds in the sheet's pixels, in reading order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Wizytownik;

internal static class CardDetector
{
    /// <summary>
    /// Returns no frames when nothing card-sized differs from the background. The sheet is only
    /// read: Images.Scale draws it into a new bitmap, and all further work uses that copy.
    /// </summary>
    public static List<Rectangle> Detect(Bitmap sheet)
    {
        using Bitmap small = Images.Scale(sheet, 800);
        int width = small.Width, height = small.Height;
        BitmapData data = small.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
            PixelFormat.Format24bppRgb);
        int stride = data.Stride;
        byte[] pixels = new byte[stride * height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        small.UnlockBits(data);

        // The background is the per-channel median of the outermost pixels, so cards touching the
        // border in a few places do not shift it.
        int[,] counts = new int[3, 256];
        int borderCount = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (y > 0 && y < height - 1 && x > 0 && x < width - 1) continue;
                for (int c = 0; c < 3; c++) counts[c, pixels[y * stride + x * 3 + c]]++;
                borderCount++;
            }
        }
        int[] background = new int[3];
        for (int c = 0; c < 3; c++)
        {
            int seen = 0, value = 0;
            while ((seen += counts[c, value]) <= borderCount / 2) value++;
            background[c] = value;
        }

        // A pixel is marked when one channel differs by more than 40 levels: white cards on a
        // darker lid are marked whole, cards on white paper by their print and edges.
        bool[] marked = new bool[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int at = y * stride + x * 3;
                for (int c = 0; c < 3; c++)
                {
                    if (Math.Abs(pixels[at + c] - background[c]) > 40) { marked[y * width + x] = true; break; }
                }
            }
        }

        // Spreading the marks over a square of this radius joins marks up to two radii apart, such
        // as the lines of text on one card; the regions' bounds are then taken from the marks only.
        int radius = Math.Max(1, Math.Max(width, height) / 120);
        bool[] joined = Spread(Spread(marked, height, width, width, 1, radius), width, height, 1, width, radius);

        // Text specks and stray lines are narrower than this on at least one side.
        int minSide = Math.Min(width, height) / 12;
        double scaleX = (double)sheet.Width / width, scaleY = (double)sheet.Height / height;
        var frames = new List<Rectangle>();
        bool[] visited = new bool[joined.Length];
        var pending = new Stack<int>();
        for (int start = 0; start < joined.Length; start++)
        {
            if (!joined[start] || visited[start]) continue;
            int left = width, top = height, right = -1, bottom = -1;
            visited[start] = true;
            pending.Push(start);
            while (pending.Count > 0)
            {
                int at = pending.Pop(), x = at % width, y = at / width;
                if (marked[at])
                {
                    left = Math.Min(left, x); right = Math.Max(right, x);
                    top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                }
                if (x > 0) Visit(at - 1);
                if (x < width - 1) Visit(at + 1);
                if (y > 0) Visit(at - width);
                if (y < height - 1) Visit(at + width);
            }
            if (right - left + 1 < minSide || bottom - top + 1 < minSide) continue;
            // Outward rounding keeps the whole card inside the frame, and the sheet's size caps it.
            frames.Add(Rectangle.FromLTRB((int)Math.Floor(left * scaleX), (int)Math.Floor(top * scaleY),
                Math.Min(sheet.Width, (int)Math.Ceiling((right + 1) * scaleX)),
                Math.Min(sheet.Height, (int)Math.Ceiling((bottom + 1) * scaleY))));
        }

        void Visit(int next)
        {
            if (joined[next] && !visited[next]) { visited[next] = true; pending.Push(next); }
        }

        // A row holds the cards whose tops lie above the middle of the highest card left, so
        // slightly uneven rows still read left to right.
        frames.Sort((a, b) => a.Top.CompareTo(b.Top));
        var ordered = new List<Rectangle>();
        while (frames.Count > 0)
        {
            int middle = frames[0].Top + frames[0].Height / 2;
            ordered.AddRange(frames.Where(f => f.Top < middle).OrderBy(f => f.Left));
            frames.RemoveAll(f => f.Top < middle);
        }
        return ordered;
    }

    /// <summary>
    /// Sets every pixel that has a marked pixel within radius along its line. The mask is read as
    /// lines of the given length; lineStep and step are the index distances between lines and
    /// between neighbours on a line, so rows and columns use the same code.
    /// </summary>
    private static bool[] Spread(bool[] mask, int lines, int length, int lineStep, int step, int radius)
    {
        bool[] result = new bool[mask.Length];
        for (int line = 0; line < lines; line++)
        {
            int first = line * lineStep, inWindow = 0;
            // inWindow counts the marks from i - radius to i + radius.
            for (int i = -radius; i < length; i++)
            {
                if (i + radius < length && mask[first + (i + radius) * step]) inWindow++;
                if (i - radius - 1 >= 0 && mask[first + (i - radius - 1) * step]) inWindow--;
                if (i >= 0) result[first + i * step] = inWindow > 0;
            }
        }
        return result;
    }
}
