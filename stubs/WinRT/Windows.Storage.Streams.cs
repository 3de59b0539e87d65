// Stand-in for the WinRT namespace Windows.Storage.Streams: IBuffer, here backed by a byte array,
// and the AsBuffer/ToArray conversions of System.Runtime.InteropServices.WindowsRuntime.
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// ToArray here throws ArgumentException for an IBuffer not made by AsBuffer; the library
    /// copies from any IBuffer.
    /// </summary>
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        public ArrayBuffer(byte[] data)
        {
            Data = data;
            Length = (uint)data.Length;
        }

        public byte[] Data { get; }
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source ?? throw new ArgumentNullException(nameof(source)));

        public static byte[] ToArray(this IBuffer source)
        {
            var buffer = source as ArrayBuffer ?? throw new ArgumentException("Not a buffer of this process", nameof(source));
            var copy = new byte[buffer.Length];
            Array.Copy(buffer.Data, copy, copy.Length);
            return copy;
        }
    }
}
