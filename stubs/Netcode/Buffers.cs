// Stand-in for the networking library's byte buffers (Unity.Netcode FastBufferWriter and
// FastBufferReader, Unity.Collections.Allocator): they really write and read bytes, little-endian,
// so a message round-trips through the mod's own encode and decode. Copies of one writer or reader
// share its bytes and position, as the library's do.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Every buffer here is a managed byte array, so each Allocator argument is taken and ignored,
    /// where the library allocates native memory with it; a reader made from a writer or an array
    /// therefore always copies the bytes.
    /// </summary>
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public struct FastBufferWriter : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Bytes;
            internal int Position;
            internal int MaxCapacity;
        }

        private readonly Buffer _buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _buffer = new Buffer { Bytes = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Position => _buffer.Position;
        public int Length => _buffer.Position;
        public int Capacity => _buffer.Bytes.Length;
        public int MaxCapacity => _buffer.MaxCapacity;

        public void Dispose()
        {
            if (_buffer != null) _buffer.Bytes = null;
        }

        // Room for bytes more at the position, growing the buffer up to its MaxCapacity.
        public bool TryBeginWrite(int bytes)
        {
            if (_buffer.Bytes == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            int needed = _buffer.Position + bytes;
            if (needed <= _buffer.Bytes.Length) return true;
            if (needed > _buffer.MaxCapacity) return false;
            int grown = Math.Max(Math.Max(_buffer.Bytes.Length * 2, 16), needed);
            Array.Resize(ref _buffer.Bytes, Math.Min(grown, _buffer.MaxCapacity));
            return true;
        }

        private void Ensure(int bytes)
        {
            if (!TryBeginWrite(bytes))
                throw new OverflowException("Writing past the end of the buffer");
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            Ensure(size);
            System.Buffer.BlockCopy(value, offset, _buffer.Bytes, _buffer.Position, size);
            _buffer.Position += size;
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Ensure(size);
            T copy = value;
            MemoryMarshal.Write(_buffer.Bytes.AsSpan(_buffer.Position, size), in copy);
            _buffer.Position += size;
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value.Length);
            byte[] bytes = MemoryMarshal.AsBytes(value.AsSpan()).ToArray();
            WriteBytesSafe(bytes);
        }

        // The string's length in characters, then each character in one byte (oneByteChars) or two.
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            uint length = (uint)s.Length;
            WriteValueSafe(in length);
            if (oneByteChars)
            {
                byte[] bytes = new byte[s.Length];
                for (int i = 0; i < s.Length; i++) bytes[i] = (byte)s[i];
                WriteBytesSafe(bytes);
            }
            else WriteBytesSafe(Encoding.Unicode.GetBytes(s));
        }

        public byte[] ToArray()
        {
            byte[] bytes = new byte[Length];
            System.Buffer.BlockCopy(_buffer.Bytes, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private sealed class Buffer
        {
            internal byte[] Bytes;
            internal int Position;
        }

        private readonly Buffer _buffer;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            byte[] bytes = new byte[length];
            System.Buffer.BlockCopy(buffer, offset, bytes, 0, length);
            _buffer = new Buffer { Bytes = bytes };
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset)
        {
        }

        public int Position => _buffer.Position;
        public int Length => _buffer.Bytes.Length;

        public void Dispose()
        {
            if (_buffer != null) _buffer.Bytes = null;
        }

        public bool TryBeginRead(int bytes)
        {
            if (_buffer.Bytes == null) throw new ObjectDisposedException(nameof(FastBufferReader));
            return _buffer.Position + bytes <= _buffer.Bytes.Length;
        }

        private void Ensure(int bytes)
        {
            if (!TryBeginRead(bytes))
                throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Ensure(size);
            if (value == null) value = new byte[size + offset];
            System.Buffer.BlockCopy(_buffer.Bytes, _buffer.Position, value, offset, size);
            _buffer.Position += size;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            Ensure(size);
            value = MemoryMarshal.Read<T>(_buffer.Bytes.AsSpan(_buffer.Position, size));
            _buffer.Position += size;
        }

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int length);
            int size = length * Unsafe.SizeOf<T>();
            Ensure(size);
            value = MemoryMarshal.Cast<byte, T>(_buffer.Bytes.AsSpan(_buffer.Position, size)).ToArray();
            _buffer.Position += size;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint length);
            int size = (int)length * (oneByteChars ? 1 : 2);
            Ensure(size);
            if (oneByteChars)
            {
                var chars = new char[length];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)_buffer.Bytes[_buffer.Position + i];
                s = new string(chars);
            }
            else s = Encoding.Unicode.GetString(_buffer.Bytes, _buffer.Position, size);
            _buffer.Position += size;
        }
    }
}
