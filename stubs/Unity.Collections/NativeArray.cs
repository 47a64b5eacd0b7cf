// Stand-in for Unity.Collections' NativeArray<T> (and NativeArrayUnsafeUtility): a fixed-length array in unmanaged
// memory, so that a pointer taken from it stays valid until Dispose, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    /// <summary>
    /// No safety handle is kept, so Unity's job-safety and read-only checks don't apply; only the
    /// disposed and index tests in Check guard access.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal void* buffer;
        internal int length;
        internal Allocator allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            var bytes = (nuint)Math.Max(1, length * Unsafe.SizeOf<T>());
            // Temp and TempJob memory lives here until Dispose; unlike Unity, no leak is reported
            // and nothing is reclaimed when a Temp array outlives its frame.
            buffer = options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(bytes) : NativeMemory.Alloc(bytes);
            this.length = length;
            this.allocator = allocator;
        }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) { CopyFrom(array); }
        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) { CopyFrom(array); }

        // a copy of raw bytes as elements (for the stand-ins that hand out views of their data, e.g. textures)
        internal static NativeArray<T> FromBytes(ReadOnlySpan<byte> data, Allocator allocator)
        {
            var a = new NativeArray<T>(data.Length / Unsafe.SizeOf<T>(), allocator, NativeArrayOptions.UninitializedMemory);
            data.Slice(0, a.length * Unsafe.SizeOf<T>()).CopyTo(a.Bytes);
            return a;
        }

        public int Length => length;
        public bool IsCreated => buffer != null;

        public T this[int index]
        {
            get { Check(index); return Unsafe.Read<T>((byte*)buffer + (long)index * Unsafe.SizeOf<T>()); }
            set { Check(index); Unsafe.Write((byte*)buffer + (long)index * Unsafe.SizeOf<T>(), value); }
        }
        void Check(int index)
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            if ((uint)index >= (uint)length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{length}' Length.");
        }

        Span<byte> Bytes => new Span<byte>(buffer, length * Unsafe.SizeOf<T>());

        public void CopyFrom(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            MemoryMarshal.AsBytes(array.AsSpan()).CopyTo(Bytes);
        }
        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            array.Bytes.CopyTo(Bytes);
        }
        public void CopyTo(T[] array)
        {
            if (array.Length != length) throw new ArgumentException("source and destination length must be the same");
            Bytes.CopyTo(MemoryMarshal.AsBytes(array.AsSpan()));
        }
        public T[] ToArray()
        {
            var a = new T[length];
            CopyTo(a);
            return a;
        }

        // arrays made over existing memory (Allocator.None) don't own it
        public void Dispose()
        {
            if (buffer == null) throw new ObjectDisposedException("The NativeArray has already been deallocated.");
            if (allocator > Allocator.None) NativeMemory.Free(buffer);
            buffer = null;
            length = 0;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (var i = 0; i < length; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => buffer == other.buffer && length == other.length;
        public override bool Equals(object obj) => obj is NativeArray<T> a && Equals(a);
        public override int GetHashCode() => ((IntPtr)buffer).GetHashCode() * 397 ^ length;
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.buffer;
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => nativeArray.buffer;
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
            new NativeArray<T> { buffer = dataPointer, length = length, allocator = allocator };
    }
}
