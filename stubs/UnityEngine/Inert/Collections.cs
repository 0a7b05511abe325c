// Stand-in of the Unity engine (not Unity's code): Unity.Collections NativeArray and its unsafe access.
// Real: the elements live in a pinned managed block, so pointers stay valid until the array is dropped.
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        internal byte[] m_Buffer;   // pinned (allocated on the pinned heap)
        int m_Length;
        static int Size => System.Runtime.CompilerServices.Unsafe.SizeOf<T>();

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Buffer = GC.AllocateArray<byte>(Math.Max(1, length * Size), pinned: true);
            m_Length = length;
        }
        // A view over a pinned byte block (used for readbacks).
        internal static NativeArray<T> View(byte[] pinned) => new NativeArray<T> { m_Buffer = pinned, m_Length = pinned.Length / Size };

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;
        internal Span<T> AsSpan() => m_Buffer == null ? Span<T>.Empty : MemoryMarshal.Cast<byte, T>(m_Buffer.AsSpan()).Slice(0, m_Length);
        internal ReadOnlySpan<T> AsReadOnlySpan() => AsSpan();
        public T this[int index]
        {
            get { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); return AsSpan()[index]; }
            set { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); AsSpan()[index] = value; }
        }
        public void Dispose() { m_Buffer = null; m_Length = 0; }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        static void* Ptr<T>(NativeArray<T> a) where T : struct
            => a.m_Buffer == null ? null : (void*)Marshal.UnsafeAddrOfPinnedArrayElement(a.m_Buffer, 0);
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => Ptr(nativeArray);
    }
}
