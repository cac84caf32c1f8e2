// Stand-in for Unity.Collections: NativeArray<T> is backed by a managed array here, so copies of the struct
// share their elements as Unity's do; its allocator and the job-safety attributes only mark the code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }

    public enum NativeArrayOptions { ClearMemory }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Buffer = new T[length];
        }

        public bool IsCreated => m_Buffer != null;
        public int Length => Buffer.Length;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        private T[] Buffer => m_Buffer ?? throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");

        public void Dispose()
        {
            // Disposing twice throws, as in Unity.
            _ = Buffer;
            m_Buffer = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Buffer).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
