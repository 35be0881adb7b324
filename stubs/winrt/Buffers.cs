/*
 * Stand-in, compiled off Windows only, for the Windows Runtime buffer type IBuffer and the
 * System.Runtime.WindowsRuntime extensions that wrap a byte array as a buffer and copy it back.
 * The buffer is a view of a segment of a managed array, so writes into it reach that array.
 */
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        internal sealed class ArrayBuffer : IBuffer
        {
            internal readonly ArraySegment<byte> Data;
            internal ArrayBuffer(byte[] source, int offset, int length) { Data = new ArraySegment<byte>(source, offset, length); }
            public uint Capacity => (uint)Data.Count;
            public uint Length { get => (uint)Data.Count; set { if (value != Data.Count) throw new NotSupportedException(); } }
        }

        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source, 0, source.Length);

        public static IBuffer AsBuffer(this byte[] source, int offset, int length) => new ArrayBuffer(source, offset, length);

        public static byte[] ToArray(this IBuffer source)
        {
            var segment = ((ArrayBuffer)source).Data;
            var copy = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, copy, 0, segment.Count);
            return copy;
        }
    }
}
