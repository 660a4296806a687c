// Stand-in for Unity's Unity.Collections.NativeArray<T>, Allocator and NativeArrayOptions, written from the game's
// callers (texture read-back, AudioRenderer). Backed by a managed array.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    /// <summary>
    /// Elements live in a managed array and the allocator and options are ignored, so memory is
    /// always zeroed, even for UninitializedMemory. No allocator is refused here, unlike Unity,
    /// which throws for Invalid or None.
    /// </summary>
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Buffer = (T[])array.Clone();
        }

        // Wraps an existing managed array without copying (the stand-in's own textures and read-backs).
        internal static NativeArray<T> Wrap(T[] array) => new NativeArray<T> { m_Buffer = array };

        public int Length => m_Buffer == null ? 0 : m_Buffer.Length;
        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }

        public void CopyTo(T[] array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (array.Length != Length) throw new ArgumentException("source and destination length must be the same");
            if (Length > 0) Array.Copy(m_Buffer, array, Length);
        }

        public T[] ToArray()
        {
            var copy = new T[Length];
            if (Length > 0) Array.Copy(m_Buffer, copy, Length);
            return copy;
        }

        public void Dispose() { m_Buffer = null; }

        public IEnumerator<T> GetEnumerator()
        {
            var buffer = m_Buffer ?? Array.Empty<T>();
            for (int i = 0; i < buffer.Length; i++) yield return buffer[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer);
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => m_Buffer == null ? 0 : m_Buffer.GetHashCode();
    }
}
