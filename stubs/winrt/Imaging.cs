/*
 * Stand-in, compiled off Windows only, for Windows.Graphics.Imaging.SoftwareBitmap: an
 * uncompressed picture in memory, made from a buffer of Bgra8 or Gray8 pixels and copied back into
 * one. Recognition hands it to the OCR stand-in; the camera stand-in never delivers one.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, Yuy2 = 107 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly byte[] Pixels;

        private SoftwareBitmap(BitmapPixelFormat format, int width, int height, byte[] pixels)
        {
            BitmapPixelFormat = format; PixelWidth = width; PixelHeight = height; Pixels = pixels;
        }

        public BitmapPixelFormat BitmapPixelFormat { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }

        /// <summary>
        /// Rows are packed without padding: four bytes a pixel for Bgra8, one for Gray8.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            if (format != BitmapPixelFormat.Bgra8 && format != BitmapPixelFormat.Gray8) throw new NotSupportedException(format.ToString());
            byte[] pixels = source.ToArray();
            if (pixels.Length < width * height * (format == BitmapPixelFormat.Bgra8 ? 4 : 1)) throw new ArgumentException("Bufor jest za mały.");
            return new SoftwareBitmap(format, width, height, pixels);
        }

        public void CopyToBuffer(IBuffer buffer)
        {
            var target = ((WindowsRuntimeBufferExtensions.ArrayBuffer)buffer).Data;
            Array.Copy(Pixels, 0, target.Array, target.Offset, Math.Min(Pixels.Length, target.Count));
        }

        public void Dispose() { }
    }
}
