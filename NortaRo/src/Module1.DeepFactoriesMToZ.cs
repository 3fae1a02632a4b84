/*
 * Unmanaged helpers for a family of Deep* objects. Create* factories allocate a fixed-size block
 * with @new, run a type-specific initializer on it and return it as CObject*. Many base-class
 * getters all return kfd(). Byte-order helpers read big-endian fields, and container allocation
 * helpers send blocks of 4096 bytes or more to kci and smaller ones to @new. String helpers handle
 * backslash-separated paths and Unicode cleanup. The Ext4 callbacks connect native scanning to
 * Scanner.shared: they report progress and turn its isCancelled flag into a continue-or-stop
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using NortaRo;

internal partial class Module1
{
    internal static unsafe CObject* CreateDeepMB()
    {
        var memory = @new(64UL);
        try
        {
            CDeepMB* created;
            if (memory == null)
            {
                // Stays null on a failed allocation, so the final cast returns null and lha is
                // never called on missing memory.
                created = null;
            }
            else
            {
                // The block is viewed as CDeepMB* before lha runs, and the pointer lha returns
                // becomes the factory's result.
                created = lha((CDeepMB*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            // If the initializer throws, the raw block and kbq go to the unwind delete helper,
            // then the exception is rethrown, so a failed construction does not hold on to the 64
            // bytes.
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    /// <summary>
    /// Every base-class getter here returns kfd() with no per-type logic, so all these Deep types
    /// report the same base runtime class.
    /// </summary>
    internal static unsafe CRuntimeClass* DeepMBGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass1()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepMDB()
    {
        var memory = @new(64UL);
        try
        {
            CDeepMDB* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lhr((CDeepMDB*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMDBGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepMID()
    {
        // Size and initializer are paired per type: CDeepMID gets 72 bytes for lic. Changing one
        // without the other would give lic a block of a different size than before.
        var memory = @new(72UL);
        try
        {
            CDeepMID* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lic((CDeepMID*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMIDGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepMKV()
    {
        var memory = @new(64UL);
        try
        {
            CDeepMKV* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lim((CDeepMKV*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMKVGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepMLV()
    {
        var memory = @new(72UL);
        try
        {
            CDeepMLV* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lix((CDeepMLV*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMLVGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepMOOVGetBaseClass()
    {
        return kfd();
    }

    /// <summary>
    /// Reverses the eight bytes of a signed value in three steps: swap neighbouring bytes, then
    /// neighbouring 16-bit halves, then the two 32-bit halves.
    /// </summary>
    internal static long ByteSwap8Signed(long val)
    {
        // Each step computes ((a>>k ^ a<<k) & m) ^ a<<k. This equals a>>k in the positions the
        // mask keeps and a<<k everywhere else.
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        // Long shifts right arithmetically, so the high half is masked to 32 bits here to stop
        // sign bits spilling. The earlier masks likewise clear the top byte and the top 16 bits.
        // Example: 0x0102030405060708 becomes 0x0807060504030201.
        return (val >> 32 & 4294967295L) | val << 32;
    }

    /// <summary>
    /// Unsigned form of the same three-step swap. Logical shifts bring in zeros, so the final high
    /// half needs no mask. PsdByteSwap8, SmartByteSwap8, SwapBytes8First and SwapBytes8Second
    /// repeat it exactly.
    /// </summary>
    internal static ulong MovByteSwap8(ulong val)
    {
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        return (val >> 32) | val << 32;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsExtendedSize(atom_header* header)
    {
        // Reads the first four header bytes as a native uint, and the two swap steps reorder them.
        // On a little-endian host, bytes 00 00 00 01 read as 0x01000000 and swap to 1, the only
        // value that returns true.
        uint size = *(uint*)header;
        size = ((size >> 8 ^ size << 8) & 16711935U) ^ size << 8;
        return (size >> 16 | size << 16) == 1U;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsOversize(atom_header* header, [MarshalAs(UnmanagedType.U1)] bool fullBox, ulong data_offset)
    {
        uint headerSize;
        if (fullBox)
        {
            // A full box counts 4 bytes more than the basic header, so its header is 12 or 20
            // bytes. With an extended size the basic header grows from 8 to 16.
            headerSize = (uint)(IsExtendedSize(header) ? 20 : 12);
        }
        else
        {
            headerSize = (uint)(IsExtendedSize(header) ? 16 : 8);
        }
        // Oversize means ljz(header) exceeds the header size plus data_offset. Example: a full box
        // without extended size and data_offset 4 returns true only when ljz is above 16.
        return ljz(header) > headerSize + data_offset;
    }

    internal static unsafe CObject* CreateDeepMOV()
    {
        var memory = @new(456UL);
        try
        {
            CDeepMOV* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = ljw((CDeepMOV*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMOVGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe void DefaultDeletePosType(std.ph* pointer)
    {
        llc(pointer);
    }

    /// <summary>
    /// Treats the first 8 bytes of holder as the pointer to free and skips llc when it is zero.
    /// DefaultDeletePosType instead passes its pointer straight to llc.
    /// </summary>
    internal static unsafe void DefaultDeleteUInt64(std.pj* holder)
    {
        var pointer = (ulong)(*(long*)holder);
        if (pointer != 0UL)
        {
            llc((void*)pointer);
        }
    }

    internal static unsafe ATL.ba* AllocateUInt64Array(std.pi* holder, ulong _Count)
    {
        // 2305843009213693951 is ulong.MaxValue / 8 rounded down, the largest count whose byte
        // size still fits in a ulong. Larger counts go to kch before the multiplication.
        if (_Count > 2305843009213693951UL)
        {
            kch();
        }
        var byteCount = _Count * 8UL;
        void* memory;
        // Sizes of 4096 bytes or more come from kci and smaller nonzero ones from @new. Example:
        // 600 elements (4800 bytes) go to kci, 10 elements (80 bytes) go to @new, and a count of 0
        // returns null without allocating.
        if (byteCount >= 4096UL)
        {
            memory = kci(byteCount);
        }
        else if (byteCount != 0UL)
        {
            memory = @new(byteCount);
        }
        else
        {
            memory = null;
        }
        return (ATL.ba*)memory;
    }

    internal static unsafe CRuntimeClass* DeepMP4GetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepMPG()
    {
        var memory = @new(80UL);
        try
        {
            CDeepMPG* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lml((CDeepMPG*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepMPGGetBaseClass()
    {
        return kfd();
    }

    /// <summary>
    /// Casts the object to CDeepAbstract and releases it through kfa. ReleaseDeepPDF and
    /// ReleaseDeepTEXTCLIPPING use the same path.
    /// </summary>
    internal static unsafe void ReleaseDeepMUS(CDeepMUS* deep)
    {
        kfa((CDeepAbstract*)deep);
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass2()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepNIGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepNTFSGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepOGGGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepOGG()
    {
        var memory = @new(352UL);
        try
        {
            CDeepOGG* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = loj((CDeepOGG*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepOMFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepOPUSGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass3()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepPCAPGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe void ReleaseDeepPDF(CDeepPDF* deep)
    {
        kfa((CDeepAbstract*)deep);
    }

    internal static unsafe CObject* CreateDeepPDF()
    {
        var memory = @new(64UL);
        try
        {
            CDeepPDF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lpy((CDeepPDF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepPDFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass4()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepPNG()
    {
        var memory = @new(192UL);
        try
        {
            CDeepPNG* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lqr((CDeepPNG*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepPNGGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass5()
    {
        return kfd();
    }

    internal static ulong PsdByteSwap8(ulong val)
    {
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        return (val >> 32) | val << 32;
    }

    /// <summary>
    /// Passes one pointer to ltb twice, once as std.rv* and once as std.rw*, so ltb sees two views
    /// of the same address.
    /// </summary>
    internal static unsafe void SwapAdlIterators(std.rf* pair)
    {
        ltb((std.rv*)pair, (std.rw*)pair);
    }

    /// <summary>
    /// The uint64 and shared-pointer variants both forward to lsq with the pair viewed as std.rr*.
    /// </summary>
    internal static unsafe void SwapAdlUInt64(std.rg* pair)
    {
        lsq((std.rr*)pair);
    }

    internal static unsafe void SwapAdlSharedPtr(std.ri* pair)
    {
        lsq((std.rr*)pair);
    }

    internal static unsafe CObject* CreateDeepPSD()
    {
        var memory = @new(96UL);
        try
        {
            CDeepPSD* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lrs((CDeepPSD*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepPSDGetBaseClass()
    {
        return kfd();
    }

    /// <summary>
    /// Stores only the node pointer, in the iterator's first 8 bytes, and returns the iterator so
    /// the call can be used inline.
    /// </summary>
    internal static unsafe std.qv* ConstructTreeIterator(std.qv* iterator, std.ru* _Pnode, std.rv* _Plist)
    {
        *(long*)iterator = (long)_Pnode;
        return iterator;
    }

    internal static unsafe std.rw* UnwrapIterator(std.rt* iterator)
    {
        return (std.rw*)iterator;
    }

    internal static unsafe std.rt* MoveAssignTraits(std.rt* target, std.rt* _Right)
    {
        // An object assigned to itself returns at once and never goes through lsv and ltc.
        // Otherwise lsv runs on target before ltc takes from _Right, and that order is kept.
        if (target == _Right)
        {
            return target;
        }
        lsv(target);
        ltc(target, _Right);
        return target;
    }

    internal static unsafe std.ru* AllocateTreeNodes56(std.rw* allocator, ulong _Count)
    {
        // 329406144173384850 is ulong.MaxValue / 56 rounded down, the largest node count whose
        // 56-byte size fits in a ulong. Sizing then follows the same 4096-byte split as
        // AllocateUInt64Array.
        if (_Count > 329406144173384850UL)
        {
            kch();
        }
        var byteCount = _Count * 56UL;
        void* memory;
        if (byteCount >= 4096UL)
        {
            memory = kci(byteCount);
        }
        else if (byteCount != 0UL)
        {
            memory = @new(byteCount);
        }
        else
        {
            memory = null;
        }
        return (std.ru*)memory;
    }

    internal static unsafe void AllocProxy(std.sd* proxy)
    {
        ltu((std.sc*)proxy);
    }

    internal static unsafe void RebalanceForErase(std.rm* tree)
    {
    }

    internal static unsafe void ReleaseTuple(std.re* tuple)
    {
    }

    internal static unsafe void ApplyImpl(ulong _Idx, std.re* _Obj, std.aa.__l3.sh* _Func)
    {
        var index = _Idx + 1UL;
        // The condition holds only for _Idx 0, where 0 + 1 is 1 and osf runs on the object. Any
        // other index gives a different value, and ulong.MaxValue wraps to 0, so nothing happens.
        if (index != 0UL && index == 1UL)
        {
            osf((ATL.ba*)_Obj);
        }
    }

    [SpecialName]
    internal static unsafe std.se* CopyAssignTraits(std.se* target, std.se* source)
    {
        // Copies by calling luk with both pointers viewed as std.sf*, then returns target so
        // assignments can chain.
        luk((std.sf*)target, (std.sf*)source);
        return target;
    }

    internal static unsafe void delete(void* pointer, void* place, q.__clr_placement_new_t tag)
    {
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass6()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepPTF()
    {
        var memory = @new(64UL);
        try
        {
            CDeepPTF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lvg((CDeepPTF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepPTFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepR3D()
    {
        var memory = @new(72UL);
        try
        {
            CDeepR3D* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lvq((CDeepR3D*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepR3DGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepRAR()
    {
        var memory = @new(104UL);
        try
        {
            CDeepRAR* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lwb((CDeepRAR*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepRARGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass7()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass8()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepRIFF()
    {
        var memory = @new(80UL);
        try
        {
            CDeepRIFF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lxp((CDeepRIFF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepRIFFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepRMF()
    {
        var memory = @new(72UL);
        try
        {
            CDeepRMF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lxy((CDeepRMF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepRMFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass9()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepRTF()
    {
        var memory = @new(136UL);
        try
        {
            CDeepRTF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = lyt((CDeepRTF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepRTFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass10()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass11()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepSMILSignedGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepSMIMEGetBaseClass()
    {
        return kfd();
    }

    internal static ulong SmartByteSwap8(ulong val)
    {
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        return (val >> 32) | val << 32;
    }

    internal static unsafe CObject* CreateDeepSmart()
    {
        var memory = @new(192UL);
        try
        {
            CDeepSmart* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = mas((CDeepSmart*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepSmartGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepSQLITE()
    {
        var memory = @new(88UL);
        try
        {
            CDeepSQLITE* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = mbf((CDeepSQLITE*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepSQLITEGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepSRTFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass12()
    {
        return kfd();
    }

    internal static unsafe void ReleaseDeepTEXTCLIPPING(CDeepTEXTCLIPPING* deep)
    {
        kfa((CDeepAbstract*)deep);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ReadPcStr(CDeepTEXTCLIPPING* deep, byte* buffer, int size, ulong nblock)
    {
        return false;
    }

    internal static unsafe CRuntimeClass* DeepTEXTCLIPPINGGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepTHMGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepTIFF()
    {
        var memory = @new(360UL);
        try
        {
            CDeepTIFF* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = mda((CDeepTIFF*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepTIFFGetBaseClass()
    {
        return kfd();
    }

    /// <summary>
    /// Like SwapAdlIterators, this passes one pointer under two types, here std.tj* and std.tk* to
    /// mes. SwapAdlSharedPtrB does exactly the same.
    /// </summary>
    internal static unsafe void SwapAdlIteratorsB(std.td* pair)
    {
        mes((std.tj*)pair, (std.tk*)pair);
    }

    internal static unsafe void SwapAdlUInt64B(std.te* pair)
    {
        mer((std.th*)pair, (std.ti*)pair);
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass13()
    {
        return kfd();
    }

    internal static unsafe void SwapAdlSharedPtrB(std.tg* pair)
    {
        mes((std.tj*)pair, (std.tk*)pair);
    }

    internal static unsafe std.tp* AllocateTreeNodes72(std.ti* allocator, ulong _Count)
    {
        // 256204778801521550 is ulong.MaxValue / 72 rounded down, bounding the 72-byte node count
        // before the same kci, @new or null selection.
        if (_Count > 256204778801521550UL)
        {
            kch();
        }
        var byteCount = _Count * 72UL;
        void* memory;
        if (byteCount >= 4096UL)
        {
            memory = kci(byteCount);
        }
        else if (byteCount != 0UL)
        {
            memory = @new(byteCount);
        }
        else
        {
            memory = null;
        }
        return (std.tp*)memory;
    }

    internal static unsafe std.tl* AllocateNodes64(std.tk* allocator, ulong _Count)
    {
        // 288230376151711743 is ulong.MaxValue / 64 rounded down, the bound for 64-byte nodes.
        if (_Count > 288230376151711743UL)
        {
            kch();
        }
        var byteCount = _Count * 64UL;
        void* memory;
        if (byteCount >= 4096UL)
        {
            memory = kci(byteCount);
        }
        else if (byteCount != 0UL)
        {
            memory = @new(byteCount);
        }
        else
        {
            memory = null;
        }
        return (std.tl*)memory;
    }

    internal static unsafe void AllocProxyB(std.tt* proxy)
    {
        mfe((std.ts*)proxy);
    }

    internal static unsafe void GetContainerProxy(std.tz* proxy)
    {
        mfp((std.ty*)proxy);
    }

    internal static unsafe CRuntimeClass* DeepVCFGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepVOBGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepX3F()
    {
        var memory = @new(160UL);
        try
        {
            CDeepX3F* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = mgv((CDeepX3F*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepX3FGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* DeepXARGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CObject* CreateDeepZIP()
    {
        var memory = @new(256UL);
        try
        {
            CDeepZIP* created;
            if (memory == null)
            {
                created = null;
            }
            else
            {
                created = mhy((CDeepZIP*)memory, 0L, 0ul);
            }
            return (CObject*)created;
        }
        catch
        {
            ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), memory);
            throw;
        }
    }

    internal static unsafe CRuntimeClass* DeepZIPGetBaseClass()
    {
        return kfd();
    }

    internal static unsafe CRuntimeClass* GetDeepBaseClass14()
    {
        return kfd();
    }

    /// <summary>
    /// Joins two parts with exactly one backslash. All trailing backslashes of path1, and all
    /// leading and trailing ones of path2, are removed first, so "C:\a\" and "\b\" give "C:\a\b". A
    /// null or empty path1 returns path2 unchanged, even when path2 is null.
    /// </summary>
    internal static string PathJoin(string path1, string path2)
    {
        if (string.IsNullOrEmpty(path1))
        {
            return path2;
        }

        // A null, empty or lone-backslash path2 adds nothing, so path1 comes back as given,
        // trailing backslashes included.
        if (!string.IsNullOrEmpty(path2) && !(path2 == "\\"))
        {
            return path1.TrimEnd('\\') + @"\" + path2.TrimStart('\\').TrimEnd('\\');
        }

        return path1;
    }

    /// <summary>
    /// Returns everything before the last backslash, provided that backslash is not the first
    /// character. Examples: "\a\b" gives "\a" and "a\b\" gives "a\b", while "\a" (backslash at
    /// index 0) and "a" (no backslash) both give "\".
    /// </summary>
    internal static string DirName(string path)
    {
        if (path == null) return null;
        if (path == @"\") return @"\";

        var index = path.LastIndexOf(@"\");

        if (index > 0) return path.Substring(0, index);

        return @"\";
    }

    /// <summary>
    /// A trailing backslash means there is no name, so "a\b\" gives "". Otherwise the text after
    /// the last backslash is returned, so "a\b.txt" gives "b.txt", and a path without backslashes
    /// comes back whole.
    /// </summary>
    internal static string BaseName(string path)
    {
        if (path == null) return null;
        if (path.EndsWith(@"\")) return "";

        var index = path.LastIndexOf(@"\");

        if (index >= 0) return path.Substring(index + 1);

        return path;
    }

    /// <summary>
    /// Returns the last dot and what follows it within the final path segment, so "dir\file.tar.gz"
    /// gives ".gz".
    /// </summary>
    internal static string FileExtension(string path)
    {
        if (path == null) return null;
        if (path.EndsWith(@"\") || path.EndsWith("."))
        {
            return "";
        }

        var str = path;
        var index = path.LastIndexOf(@"\");

        if (index >= 0) str = path.Substring(index + 1);
        if (str.Length != 0)
        {
            index = str.LastIndexOf(".");

            // index > 0 rejects a dot at the start of the name, so ".bashrc" has no extension. A
            // trailing dot was already caught above and yields "".
            if (index > 0) return str.Substring(index);
        }

        return "";
    }

    /// <summary>
    /// Returns false for null, for an unpaired surrogate and for any unassigned code point, and
    /// true otherwise, including for an empty string.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSurrogateFree(string str)
    {
        if (str == null) return false;

        int i = 0;

        while (i < str.Length)
        {
            // GetUnicodeCategory(string, int) classifies the whole code point when a valid
            // surrogate pair starts at i, so only unpaired surrogates report Surrogate.
            var catKind = char.GetUnicodeCategory(str, i);
            if (catKind == UnicodeCategory.Surrogate ||
                catKind == UnicodeCategory.OtherNotAssigned)
            {
                return false;
            }

            // A high surrogate that passed the check begins a valid pair, so both chars are
            // stepped over.
            if (char.IsHighSurrogate(str, i))
            {
                i += 1;
            }
            i += 1;
        }

        return true;
    }

    internal static string FixUnicodeSurrogatePairs(string str)
    {
        // Null comes back as null. An empty string has no UTF-32 bytes and falls through to return
        // "".
        if (str == null)
        {
            return str;
        }

        List<byte> filtered;
        uint codePoint;
        int num;

        // Encoding.UTF32 replaces unpaired surrogates with U+FFFD by default, so each 4-byte group
        // holds one code point. The loop copies the groups it keeps into filtered and decodes them
        // again.
        byte[] utf32 = Encoding.UTF32.GetBytes(str);

        if (utf32 != null)
        {
            num = utf32.Length;
            if (num != 0 && num % 4 == 0)
            {
                filtered = new List<byte>(num);
                num = 0;
                while (num < utf32.Length)
                {
                    codePoint = BitConverter.ToUInt32(utf32, num);
                    bool keep;

                    // Code points below 64976 always stay, and 64976 to 65007 are dropped. Above
                    // that, a value is dropped when its low 16 bits are 65534 or 65535, or when it
                    // exceeds 1114111. These are Unicode noncharacters and out-of-range values.
                    // Example: "a", 64976, "b" becomes "ab".
                    if (codePoint < 64976u) keep = true;
                    else if (codePoint < 65008u) keep = false;
                    else
                    {
                        keep = ((codePoint & 65535u) != 65535u)
                            && ((codePoint & 65534u) != 65534u)
                            && codePoint <= 1114111u;
                    }

                    if (keep)
                    {
                        filtered.AddRange(BitConverter.GetBytes(codePoint));
                    }

                    num += 4;
                }

                return Encoding.UTF32.GetString(filtered.ToArray());
            }
        }

        return "";
    }

    internal static string GetUnknownFolderName()
    {
        // Each call takes the current exi as its number and then advances it by one, so successive
        // calls yield different names.
        var counter = exi;
        exi = exi + 1ul;

        var values = NortaRo.Localizer.LocalizeString.Invoke("msg0059");
        var values2 = NortaRo.Localizer.LocalizeString.Invoke("msg2036");

        // The result is a slash, the msg2036 text, a slash, the msg0059 text, a space and the
        // counter.
        return string.Format("/{0}/{1} {2}", values2, values, counter);
    }

    internal static unsafe void DeallocateSystemErrorMessage(std._System_error_message* message)
    {
        // Passes the value stored in the message's first 8 bytes, not the message's own address,
        // to the deallocation routine.
        __std_system_error_deallocate_message(*(long*)message);
    }

    internal static unsafe long* IteratorAddress(std.jk* _Source)
    {
        return (long*)_Source;
    }

    internal static unsafe void GenericErrorCategoryDestructor(std._Generic_error_category* category)
    {
    }

    internal static unsafe std._Generic_error_category* InitGenericErrorCodes(std._Generic_error_category* _Val)
    {
        return _Val;
    }

    internal static unsafe void ErrorCategoryDestructor(std.error_category* category)
    {
    }

    internal static unsafe void SystemErrorCategoryDestructor(std._System_error_category* category)
    {
    }

    internal static unsafe std._System_error_category* InitSystemErrorCodes(std._System_error_category* _Val)
    {
        return _Val;
    }

    internal static unsafe long* IteratorAddressB(std.jk* _Source)
    {
        return (long*)_Source;
    }

    internal static unsafe long ReadIteratorValue(ulong* _Source)
    {
        // Reads the 8 bytes as signed, so stored values above long.MaxValue come back negative.
        return *(long*)_Source;
    }

    /// <summary>
    /// Bit 2 is always set and bit 1 is added when Scanner.shared.isCancelled is true, so the
    /// result is 2 while running and 3 after cancellation.
    /// </summary>
    internal static unsafe uint GetSentryState(CScannerSentry* sentry)
    {
        int cancelledBit;
        if (!Scanner.shared.isCancelled)
        {
            cancelledBit = 0;
        }
        else
        {
            cancelledBit = 1;
        }

        return (uint)(cancelledBit | 2);
    }

    internal static unsafe void BreakStaleWaits(std.uk* condition)
    {
        mli(condition);
    }

    internal static unsafe void SystemErrorCategoryDeletingDestructor(std.ul* category)
    {
        // The system category reuses the generic category's teardown unchanged.
        GenericErrorCategoryDeletingDestructor(category);
    }

    internal static unsafe void GenericErrorCategoryDeletingDestructor(std.ul* category)
    {
        // Passes the category and the pointer held in its first 8 bytes to mlk, then deletes that
        // stored pointer as a 24-byte block.
        mlk((std.uo*)category, *(long*)category);
        delete((void*)*(long*)category, 24ul);
    }

    /// <summary>
    /// Native Ext4 scan callback. It builds a RangeWithStage from diskOffset and diskSize under the
    /// msg3036 label and hands it to Scanner.shared. It returns true to continue, or false once the
    /// scan is cancelled.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4ScanProgress(
        Ext4Progess* progress,
        ulong diskOffset,
        ulong diskSize)
    {
        var scanner = Scanner.shared;
        var range = new RangeWithStage(diskOffset,
                                         diskSize,
                                         Localizer
                                             .LocalizeString
                                             .Invoke("msg3036"));
        scanner.ReportScanProgress(range, false);
        // The byte round-trip reduces to !isCancelled. The flag is read again after reporting, so
        // a cancellation raised during the report takes effect on this call.
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4ResolvePathProgress(
        Ext4Progess* progress,
        std.fh* fileName,
        ulong inodeNum)
    {
        var scanner = Scanner.shared;
        // A path step carries no position, so the range is 0 and 0; fileName and inodeNum do not
        // appear in the report.
        var range = new RangeWithStage(0ul,
                                         0ul,
                                         Localizer
                                             .LocalizeString
                                             .Invoke("msg3036"));
        scanner.ReportScanProgress(range, false);
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4InodeHandlerProgress(
        Ext4Progess* progress,
        ulong currentStage,
        ulong totalStages,
        ulong currentItem,
        ulong totalItems)
    {
        var scanner = Scanner.shared;
        // Progress is reported as currentItem out of totalItems; the stage counters do not appear
        // in the range.
        var range = new RangeWithStage(currentItem,
                                         totalItems,
                                         Localizer
                                             .LocalizeString
                                             .Invoke("msg3036"));
        scanner.ReportScanProgress(range, false);
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    internal static ulong SwapBytes8First(ulong val)
    {
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        return (val >> 32) | val << 32;
    }

    internal static ulong SwapBytes8Second(ulong val)
    {
        val = ((val >> 8 ^ val << 8) & 71777214294589695L) ^ val << 8;
        val = ((val >> 16 ^ val << 16) & 281470681808895L) ^ val << 16;
        return (val >> 32) | val << 32;
    }

    internal static unsafe void CopyChars(byte* _First, byte* _Last, std.vk* _Al)
    {
    }

    internal static unsafe void ReleaseVj(std.vj* value)
    {
        mmo(value);
    }

    internal static unsafe string StringFromAtl(ATL.ba* _from_obj)
    {
        // Length comes from otd and the characters from osd. A length above int.MaxValue throws,
        // because new string takes an int count; otherwise exactly length chars are copied.
        var length = (ulong)otd((ATL.cy*)_from_obj);
        var chars = osd((ATL.cy*)_from_obj);
        if (length > int.MaxValue)
            throw new ArgumentOutOfRangeException("Size of string exceeds INT_MAX.");
        return new string(chars, 0, (int)length);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4ListenerScanProgress(
        Ext4ScanListener* listener,
        ulong currentStage,
        ulong totalStages,
        ulong currentItem,
        ulong totalItems)
    {
        // The listener callbacks report nothing and only translate the cancel flag: true keeps the
        // native scan going, false stops it.
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4ListenerResolvePath(Ext4ScanListener* listener,
                          std.fh* dirFullPath,
                          ulong inodeNum)
    {
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool Ext4ListenerInodeHandler(Ext4ScanListener* listener,
                          std.fh* dirFullPath,
                          ulong inodeNum)
    {
        return (byte)(!Scanner.shared.isCancelled ? 1 : 0) != 0;
    }

    /// <summary>
    /// Decodes a synchsafe value: four bytes of seven bits each, most significant first, giving at
    /// most 2^28 - 1. A byte with its top bit set makes the whole value invalid, and 0 is returned.
    /// </summary>
    internal static uint ConvertSynchSafeIntegerToUintFast(uint dwValue)
    {
        uint byteIndex = 0u;
        uint result = 0u;

        while (byteIndex < 4u)
        {
            // dwValue shifts left by 8 each round, so bit 31 is, in turn, the top bit of each next
            // byte.
            if ((dwValue & 2147483648u) != 0u)
            {
                return 0u;
            }

            // Example: 0x00000201 gives bytes 00, 00, 02, 01, and the result builds up as 0, 0, 2,
            // then 2*128+1 = 257.
            result = (dwValue >> 24 & 127u) | result << 7;
            dwValue <<= 8;
            byteIndex += 1u;
        }

        return result;
    }

    internal static unsafe void AssignIteratorPair(std.xe* pair)
    {
        // Passes one pair pointer to mnp as both std.xf* and std.xg*.
        mnp((std.xf*)pair, (std.xg*)pair);
    }
}
