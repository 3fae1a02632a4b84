// Stand-in for the C runtime and C++ runtime functions (MSVC CRT / vcruntime / STL runtime) that
// the translated native code calls as Module1.x(...): operator new/delete, malloc/free, the
// aligned heap, memmove, strnlen/wcsnlen, errno, the invalid-parameter hook, _isnan, the unwind
// helper for deleting destructors and the STL's vectorized find. Memory comes from
// System.Runtime.InteropServices.NativeMemory.
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    [ThreadStatic]
    private static unsafe int* crtErrno;

    /// <summary>operator new(size_t): never returns null; throws when memory runs out.</summary>
    internal static unsafe void* @new(ulong size)
    {
        // NativeMemory.Alloc gives a unique pointer for size 0 too, as operator new must.
        return NativeMemory.Alloc((nuint)size);
    }

    /// <summary>Sized operator delete(void*, size_t); the size is what new was given.</summary>
    internal static unsafe void delete(void* block, ulong size)
    {
        NativeMemory.Free(block);
    }

    /// <summary>Unsized operator delete(void*).</summary>
    internal static unsafe void delete(void* block)
    {
        NativeMemory.Free(block);
    }

    /// <summary>malloc: returns null instead of throwing when memory runs out.</summary>
    internal static unsafe void* malloc(ulong size)
    {
        try
        {
            return NativeMemory.Alloc((nuint)size);
        }
        catch (OutOfMemoryException)
        {
            *_errno() = 12; // ENOMEM
            return null;
        }
    }

    internal static unsafe void free(void* block)
    {
        NativeMemory.Free(block);
    }

    /// <summary>Copies size bytes; the ranges may overlap.</summary>
    internal static unsafe void* memmove(void* destination, void* source, ulong size)
    {
        Buffer.MemoryCopy(source, destination, size, size);
        return destination;
    }

    // Each aligned block is preceded by a header holding the pointer NativeMemory gave and the
    // size asked for, so _aligned_free and _aligned_msize can find both.
    private struct AlignedHeader
    {
        public IntPtr block;
        public ulong size;
    }

    /// <summary>_aligned_malloc: alignment must be a power of two; returns null on failure.</summary>
    internal static unsafe void* _aligned_malloc(ulong size, ulong alignment)
    {
        if (alignment == 0 || (alignment & (alignment - 1)) != 0)
        {
            *_errno() = 22; // EINVAL
            _invalid_parameter_noinfo();
            return null;
        }
        if (alignment < (ulong)sizeof(void*))
        {
            alignment = (ulong)sizeof(void*);
        }
        ulong header = (ulong)sizeof(AlignedHeader);
        void* block;
        try
        {
            block = NativeMemory.Alloc((nuint)(size + alignment + header));
        }
        catch (OutOfMemoryException)
        {
            *_errno() = 12; // ENOMEM
            return null;
        }
        ulong aligned = ((ulong)block + header + alignment - 1) & ~(alignment - 1);
        AlignedHeader* h = (AlignedHeader*)(aligned - header);
        h->block = (IntPtr)block;
        h->size = size;
        return (void*)aligned;
    }

    internal static unsafe void _aligned_free(void* memblock)
    {
        if (memblock == null)
        {
            return;
        }
        AlignedHeader* h = (AlignedHeader*)((byte*)memblock - sizeof(AlignedHeader));
        NativeMemory.Free((void*)h->block);
    }

    /// <summary>The size that _aligned_malloc was given for the block.</summary>
    internal static unsafe ulong _aligned_msize(void* memblock, ulong alignment, ulong offset)
    {
        if (memblock == null)
        {
            *_errno() = 22; // EINVAL
            _invalid_parameter_noinfo();
            return ulong.MaxValue;
        }
        AlignedHeader* h = (AlignedHeader*)((byte*)memblock - sizeof(AlignedHeader));
        return h->size;
    }

    /// <summary>Length of a zero-terminated string, scanning at most maxCount chars.</summary>
    internal static unsafe ulong strnlen(sbyte* str, ulong maxCount)
    {
        ulong n = 0;
        while (n < maxCount && str[n] != 0)
        {
            n++;
        }
        return n;
    }

    internal static unsafe ulong wcsnlen(char* str, ulong maxCount)
    {
        ulong n = 0;
        while (n < maxCount && str[n] != '\0')
        {
            n++;
        }
        return n;
    }

    /// <summary>The calling thread's errno.</summary>
    internal static unsafe int* _errno()
    {
        if (crtErrno == null)
        {
            // One int per thread, kept for the thread's life, as the CRT's per-thread data is.
            crtErrno = (int*)NativeMemory.AllocZeroed(sizeof(int));
        }
        return crtErrno;
    }

    /// <summary>
    /// The CRT's report of a bad argument. The callers set errno and return an error code after
    /// it, as they do when a non-fatal handler is installed: it is reported to the trace listeners.
    /// </summary>
    internal static void _invalid_parameter_noinfo()
    {
        System.Diagnostics.Trace.TraceError("Invalid parameter passed to a C runtime function.");
    }

    internal static int _isnan(double value)
    {
        return double.IsNaN(value) ? 1 : 0;
    }

    /// <summary>
    /// Runs a deleting destructor while an exception unwinds past a constructor. A destructor that
    /// throws during unwinding ends the process, as std::terminate does.
    /// </summary>
    internal static unsafe void ___CxxCallUnwindDelDtor(delegate*<void*, void> destructor, void* obj)
    {
        try
        {
            destructor(obj);
        }
        catch (Exception e)
        {
            Environment.FailFast("Exception thrown from a destructor during unwinding.", e);
        }
    }

    /// <summary>First byte equal to value in [first, last), or last.</summary>
    internal static unsafe void* __std_find_trivial_1(void* first, void* last, byte value)
    {
        byte* p = (byte*)first;
        while (p < (byte*)last)
        {
            int chunk = (int)Math.Min((long)((byte*)last - p), int.MaxValue);
            int index = new ReadOnlySpan<byte>(p, chunk).IndexOf(value);
            if (index >= 0)
            {
                return p + index;
            }
            p += chunk;
        }
        return last;
    }

    /// <summary>First 8-byte element equal to value in [first, last), or last.</summary>
    internal static unsafe void* __std_find_trivial_8(void* first, void* last, ulong value)
    {
        ulong* p = (ulong*)first;
        while (p < (ulong*)last)
        {
            int chunk = (int)Math.Min((long)((ulong*)last - p), int.MaxValue);
            int index = new ReadOnlySpan<ulong>(p, chunk).IndexOf(value);
            if (index >= 0)
            {
                return p + index;
            }
            p += chunk;
        }
        return last;
    }

    /// <summary>Frees a system error message text, which the system allocated on the local heap.</summary>
    internal static void __std_system_error_deallocate_message(long message)
    {
        if (message != 0)
        {
            Marshal.FreeHGlobal((IntPtr)message);
        }
    }
}

/// <summary>The sized operator delete under the name some translated files call it by.</summary>
internal static class Cg
{
    internal static unsafe void delete(void* block, ulong size)
    {
        Module1.delete(block, size);
    }
}

/// <summary>The sized operator delete under the name some translated files call it by.</summary>
internal static class NativeMethods
{
    internal static unsafe void delete(void* block, ulong size)
    {
        Module1.delete(block, size);
    }
}
