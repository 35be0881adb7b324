/*
 * Stand-in, compiled off Windows only, for Windows.Graphics.Imaging.SoftwareBitmap: an
 * uncompressed picture in memory, made from a buffer of Bgra8 pixels and copied back into
 * one. Recognition hands it to the OCR stand-in; the camera stand-in never delivers one.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Bgra8 = 87 }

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
        /// Rows are packed without padding, four bytes a pixel.
        /// </summary>
        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException(format.ToString());
            return new SoftwareBitmap(format, width, height, source.ToArray());
        }

        public void CopyToBuffer(IBuffer buffer)
        {
            var target = ((WindowsRuntimeBufferExtensions.ArrayBuffer)buffer).Data;
            Array.Copy(Pixels, 0, target.Array, target.Offset, Math.Min(Pixels.Length, target.Count));
        }

        public void Dispose() { }
    }
}
