// Stand-in for the Unity engine (not Unity's code): Netcode's FastBufferWriter and FastBufferReader, written from the game's calls.
using System;
using System.Buffers.Binary;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>A growable byte buffer. Copies share one store, as the engine's handle-based writer does.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store { public byte[] Data; public int Position, Length, Max; }
        readonly Store store;

        /// <summary>
        /// This stub ignores the allocator and keeps the bytes in a managed array, so skipping
        /// Dispose leaks nothing. Unity's writer takes native memory from that allocator and must
        /// be disposed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            store = new Store { Data = new byte[size], Max = Math.Max(size, maxSize) };
        }

        public int Position => store?.Position ?? 0;
        public int Length => store?.Length ?? 0;
        public int Capacity => store?.Data.Length ?? 0;
        public int MaxCapacity => store?.Max ?? 0;

        /// <summary>An int length (-1 for null), then the bytes.</summary>
        public void WriteValueSafe(byte[] value)
        {
            WriteInt(value?.Length ?? -1);
            if (value != null) WriteBytes(value, 0, value.Length);
        }

        /// <summary>An int length (-1 for null), then one byte or two per char.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteInt(s?.Length ?? -1);
            if (s == null) return;
            int width = oneByteChars ? 1 : 2;
            Reserve(s.Length * width);
            foreach (char c in s)
            {
                store.Data[store.Position++] = (byte)c;
                if (!oneByteChars) store.Data[store.Position++] = (byte)(c >> 8);
            }
            Grew();
        }

        public byte[] ToArray()
        {
            var result = new byte[Length];
            if (result.Length > 0) Buffer.BlockCopy(store.Data, 0, result, 0, result.Length);
            return result;
        }

        public void Dispose()
        {
            if (store == null) return;
            store.Data = Array.Empty<byte>();
            store.Position = store.Length = store.Max = 0;
        }

        void WriteInt(int v)
        {
            Reserve(4);
            BinaryPrimitives.WriteInt32LittleEndian(store.Data.AsSpan(store.Position), v);
            store.Position += 4;
            Grew();
        }

        void WriteBytes(byte[] src, int offset, int count)
        {
            Reserve(count);
            Buffer.BlockCopy(src, offset, store.Data, store.Position, count);
            store.Position += count;
            Grew();
        }

        void Reserve(int n)
        {
            if (store == null) throw new InvalidOperationException("This FastBufferWriter was never created with a size.");
            int end = store.Position + n;
            if (end > store.Max) throw new OverflowException("Writing past the end of the buffer (capacity " + store.Max + ").");
            if (end > store.Data.Length) Array.Resize(ref store.Data, Math.Min(store.Max, Math.Max(end, store.Data.Length * 2)));
        }

        void Grew() { if (store.Position > store.Length) store.Length = store.Position; }
    }

    /// <summary>Reads back what FastBufferWriter wrote, from its own copy of the bytes.</summary>
    public struct FastBufferReader : IDisposable
    {
        sealed class Store { public byte[] Data; public int Position; }
        readonly Store store;

        /// <summary>
        /// The allocator is ignored here too, and the copy is always a managed array, whereas in
        /// Unity it chooses where the copy is allocated.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (length < 0) length = buffer.Length - offset;
            var copy = new byte[length];
            Buffer.BlockCopy(buffer, offset, copy, 0, length);
            store = new Store { Data = copy };
        }

        public int Length => store?.Data.Length ?? 0;
        public int Position => store?.Position ?? 0;

        public void ReadValueSafe(out byte[] value)
        {
            int n = ReadInt();
            if (n < 0) { value = null; return; }
            Need(n);
            value = new byte[n];
            Buffer.BlockCopy(store.Data, store.Position, value, 0, n);
            store.Position += n;
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int n = ReadInt();
            if (n < 0) { s = null; return; }
            int width = oneByteChars ? 1 : 2;
            Need((long)n * width);
            var chars = new char[n];
            for (int i = 0; i < n; i++)
            {
                int c = store.Data[store.Position++];
                if (!oneByteChars) c |= store.Data[store.Position++] << 8;
                chars[i] = (char)c;
            }
            s = new string(chars);
        }

        public void Dispose()
        {
            if (store == null) return;
            store.Data = Array.Empty<byte>();
            store.Position = 0;
        }

        int ReadInt()
        {
            Need(4);
            int v = BinaryPrimitives.ReadInt32LittleEndian(store.Data.AsSpan(store.Position));
            store.Position += 4;
            return v;
        }

        void Need(long n)
        {
            if (store == null) throw new InvalidOperationException("This FastBufferReader was never created from a buffer.");
            if (store.Position + n > store.Data.Length)
                throw new OverflowException("Reading past the end of the buffer (" + store.Data.Length + " bytes).");
        }
    }
}
