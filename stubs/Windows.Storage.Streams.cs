// Stand-in for the Windows Runtime API, Windows.Storage.Streams: only the members that VelvoVik calls,
// with their names and shapes, so that the same source builds here, where the Windows Runtime does not exist.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum ByteOrder
    {
        LittleEndian,
        BigEndian,
    }

    // The bytes behind each IBuffer of the stand-in.
    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }

        public uint Length => (uint)Bytes.Length;
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] mBytes;
        private int mPosition;

        private DataReader(byte[] bytes)
        {
            mBytes = bytes;
        }

        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

        public uint UnconsumedBufferLength => (uint)(mBytes.Length - mPosition);

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(mBytes, mPosition, value, 0, value.Length);
            mPosition += value.Length;
        }

        public ushort ReadUInt16()
        {
            var bytes = new byte[2];
            ReadBytes(bytes);
            return ByteOrder == ByteOrder.LittleEndian
                ? BinaryPrimitives.ReadUInt16LittleEndian(bytes)
                : BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }

        public void Dispose()
        {
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> mBytes = new List<byte>();

        // Only single bytes are written, which no byte order changes.
        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

        public void WriteByte(byte value)
        {
            mBytes.Add(value);
        }

        public void WriteBytes(byte[] value)
        {
            mBytes.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(mBytes.ToArray());
            mBytes.Clear();
            return buffer;
        }

        public void Dispose()
        {
        }
    }
}
