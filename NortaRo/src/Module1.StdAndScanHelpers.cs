/*
 * Low-level helpers for the scanning code that work on native object layouts. One group allocates
 * blocks: it bounds an element count, multiplies it by the element size and routes the request by
 * size. Another group stores, copies or compares a raw 64-bit pointer field. A third group
 * releases what a holder points at, but only when that pointer is non-null. Progress callbacks
 * that take a Progess or NtfsProgess receiver forward positions to Scanner.shared and return false
 * once its isCancelled flag is set. Factory methods build the CDeep objects, and the smart*
 * methods probe file system and volume system types in a fixed order through The Sleuth Kit.
 */
using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Allocates room for _Count elements of 32 bytes each; _this is not read. 576460752303423487
    /// is 2^59 - 1, the largest count whose product with 32 still fits in a ulong, so larger counts
    /// go to kch before the multiply.
    /// </summary>
    internal unsafe static std.xi* mnq(std.xg* _this, ulong _Count)
    {
        if (_Count > 576460752303423487UL)
        {
            kch();
        }
        ulong byteSize = _Count * 32;
        // Blocks of 4096 bytes or more go through kci, smaller non-zero ones through @new, and a
        // zero count yields null without any call; _Count 200 gives 6400 bytes and takes kci,
        // while 100 gives 3200 and takes @new.
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.xi*)memory;
    }

    /// <summary>
    /// Reinterprets the pointer as xk and defers to mnx, the routine mnw also uses.
    /// </summary>
    internal unsafe static void mnu(std.xj* self)
    {
        mnx((std.xk*)self);
    }

    internal unsafe static void mnw(std.xl* self)
    {
        mnx((std.xk*)self);
    }

    /// <summary>
    /// Reverses the byte order of a 64-bit value in three swaps: adjacent bytes, then adjacent
    /// 16-bit pairs, then the two 32-bit halves; 0x0102030405060708 becomes 0x0807060504030201.
    /// </summary>
    internal static long moi(long val)
    {
        // 71777214294589695 is 0x00FF00FF00FF00FF. The form (a ^ b) & mask ^ b keeps a (the
        // right-shifted value) in masked bits and b (the left-shifted value) elsewhere, so each
        // byte pair trades places. The mask's zero top byte drops any sign bits the arithmetic
        // shift brings in.
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695L ^ (val << 8);
        // 281470681808895 is 0x0000FFFF0000FFFF; the same select trick swaps the 16-bit pairs
        // inside each 32-bit word.
        val = ((val >> 16) ^ (val << 16)) & 281470681808895L ^ (val << 16);
        // Shifting through ulong stops the upper half from being sign-extended as it moves down;
        // the left shift supplies the other half.
        return (long)((ulong)val >> 32) | (val << 32);
    }

    /// <summary>
    /// Passes one address to mpb twice, once viewed as yj and once as yk.
    /// </summary>
    internal unsafe static void moj(std.yb* self)
    {
        mpb((std.yj*)self, (std.yk*)self);
    }

    internal unsafe static void mok(std.xw* self)
    {
        moq(self);
    }

    /// <summary>
    /// Stores the pointer-sized result of mpa(owner, _Keyval) in the first eight bytes of result,
    /// and returns result so the caller's buffer doubles as the return value.
    /// </summary>
    internal unsafe static std.yg* mon(std.yf* owner, std.yg* result, ushort* _Keyval)
    {
        *(ulong*)result = (ulong)mpa(owner, _Keyval);
        return result;
    }

    /// <summary>
    /// Returns the address 28 bytes past the pointer held in self's first field. No null check is
    /// made, so the held pointer must be valid.
    /// </summary>
    internal unsafe static std.ld* moo(std.lh* self)
    {
        return (std.ld*)(*(ulong*)self + 28);
    }

    /// <summary>
    /// Copies source's 64-bit pointer field into result, so both refer to the same location.
    /// </summary>
    internal unsafe static std.lh* mop(std.lg* source, std.lh* result)
    {
        *(ulong*)result = *(ulong*)source;
        return result;
    }

    /// <summary>
    /// Returns without touching the element range or the allocator, so a call has no effect.
    /// </summary>
    internal unsafe static void mpd(uint* _First, uint* _Last, std.lo* _Al)
    {
        return;
    }

    /// <summary>
    /// mpf and mpi both reinterpret their argument as yp and defer to mpj.
    /// </summary>
    internal unsafe static void mpf(std.yo* self)
    {
        mpj((std.yp*)self);
    }

    /// <summary>
    /// Same bounded allocation as mnq: 32-byte elements, a ceiling of 2^59 - 1 and the same
    /// size-based routing.
    /// </summary>
    internal unsafe static std.yi* mph(std.yk* _this, ulong _Count)
    {
        if (_Count > 576460752303423487UL)
        {
            kch();
        }
        ulong byteSize = _Count * 32;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.yi*)memory;
    }

    internal unsafe static void mpi(std.ys* self)
    {
        mpj((std.yp*)self);
    }

    /// <summary>
    /// Copies the pointer stored at _This_arg into self; tag only selects this overload and is not
    /// read.
    /// </summary>
    internal unsafe static std.yr* mpy(std.yr* self, std._Exact_args_t tag, byte** _This_arg)
    {
        *(ulong*)self = *(ulong*)_This_arg;
        return self;
    }

    /// <summary>
    /// Same copy as mpy, but for a void** source.
    /// </summary>
    internal unsafe static std.yr* mpz(std.yr* self, std._Exact_args_t tag, void** _This_arg)
    {
        *(ulong*)self = *(ulong*)_This_arg;
        return self;
    }

    internal unsafe static void mqh(std.yw* self)
    {
        return;
    }

    /// <summary>
    /// Unlike mpy, stores the address _This_arg itself rather than the pointer it points at.
    /// </summary>
    internal unsafe static std.yq* mqi(std.yq* self, std._Exact_args_t tag, byte** _This_arg)
    {
        *(ulong*)self = (ulong)_This_arg;
        return self;
    }

    /// <summary>
    /// Reports volumeOffset against volumeSize as the current range and returns false once the
    /// shared scanner is cancelled; entryName is not used.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqo(Progess* _this, ulong volumeOffset, ulong volumeSize, std.fh* entryName)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        // Each reporting callback in this group uses the localized string for key "msg3036" as its
        // stage label.
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(volumeOffset, volumeSize, NortaRo.Localizer.LocalizeString("msg3036"));
        // Each reporting callback passes false as the second argument.
        scanner.ReportScanProgress(range, false);
        // The flag is read after reporting, so a cancellation set by then is reflected in this
        // return.
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Reports currentEntry out of totalEntries; entryVolOffset is ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqp(Progess* _this, ulong currentEntry, ulong totalEntries, ulong entryVolOffset)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentEntry, totalEntries, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Only checks cancellation and reports no progress, unlike its siblings; all three arguments
    /// are ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqq(Progess* _this, ulong currentVolume, ulong totalVolumes, ulong clusterSizeToVerify)
    {
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Reports currentVolumeOffset against endVolumeOffset; mqt and mqu do exactly the same.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqr(Progess* _this, ulong currentVolumeOffset, ulong endVolumeOffset)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentVolumeOffset, endVolumeOffset, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Reports entry progress only; the FAT table index and table count are ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqs(Progess* _this, ulong currentEntry, ulong totalEntries, uint currentFatTable, uint totalFatTables)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentEntry, totalEntries, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqt(Progess* _this, ulong currentVolumeOffset, ulong endVolumeOffset)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentVolumeOffset, endVolumeOffset, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqu(Progess* _this, ulong currentVolumeOffset, ulong endVolumeOffset)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentVolumeOffset, endVolumeOffset, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// mqv and mqw both report currentEntry of totalEntries with nothing else.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqv(Progess* _this, ulong currentEntry, ulong totalEntries)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentEntry, totalEntries, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqw(Progess* _this, ulong currentEntry, ulong totalEntries)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentEntry, totalEntries, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// deletedFiles is ignored, so deleted and live entry passes report under the same stage label.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mqx(Progess* _this, ulong currentEntry, ulong totalEntries, [MarshalAs(UnmanagedType.U1)] bool deletedFiles)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentEntry, totalEntries, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Calls mrd first, then detaches the _Container_proxy stored in self's first field, zeroes
    /// that field and frees the 16-byte proxy.
    /// </summary>
    internal unsafe static void mrb(std.ze* self)
    {
        mrd(self);
        // The proxy is read only after mrd has run, and the field is cleared before delete, so
        // self no longer refers to the freed proxy.
        std._Container_proxy* proxy = (std._Container_proxy*)*(ulong*)self;
        *(ulong*)self = 0u;
        delete(proxy, 16ul);
    }

    /// <summary>
    /// Destroys the Fat32FileRecord held by self, if there is one: mqz runs on it and then its 216
    /// bytes are freed. The field in self still holds the old address afterwards.
    /// </summary>
    internal unsafe static void mrk(std.zi* self)
    {
        Fat32FileRecord* record;
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            record = (Fat32FileRecord*)address;
            mqz(record);
            delete(record, 216ul);
        }
    }

    /// <summary>
    /// Same 64-bit byte reversal as moi, on an unsigned value; mrs, nja and njy are identical, and
    /// mrq matches moi.
    /// </summary>
    internal static ulong mrn(ulong val)
    {
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695UL ^ (val << 8);
        val = ((val >> 16) ^ (val << 16)) & 281470681808895UL ^ (val << 16);
        // Casting the high half to uint before widening gives a zero-filled upper word, the
        // unsigned counterpart of moi's shift.
        return (uint)(val >> 32) | (val << 32);
    }

    internal static long mrq(long val)
    {
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695L ^ (val << 8);
        val = ((val >> 16) ^ (val << 16)) & 281470681808895L ^ (val << 16);
        return (long)((ulong)val >> 32) | (val << 32);
    }

    internal static ulong mrs(ulong val)
    {
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695UL ^ (val << 8);
        val = ((val >> 16) ^ (val << 16)) & 281470681808895UL ^ (val << 16);
        return (uint)(val >> 32) | (val << 32);
    }

    /// <summary>
    /// Reports diskOffset against diskSize and returns false after cancellation.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mrv(NtfsProgess* _this, ulong diskOffset, ulong diskSize)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(diskOffset, diskSize, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Reports a 0-of-0 range, so the report carries the stage label but no position; fileName and
    /// fileMftNumber are not used.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mrw(NtfsProgess* _this, std.fh* fileName, ulong fileMftNumber)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(0UL, 0UL, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Only currentItem and totalItems reach the report; both reserved values are ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mrx(NtfsProgess* _this, ulong reserved1, ulong reserved2, ulong currentItem, ulong totalItems)
    {
        NortaRo.Scanner scanner = NortaRo.Scanner.shared;
        NortaRo.RangeWithStage range = new NortaRo.RangeWithStage(currentItem, totalItems, NortaRo.Localizer.LocalizeString("msg3036"));
        scanner.ReportScanProgress(range, false);
        return !NortaRo.Scanner.shared.isCancelled;
    }

    /// <summary>
    /// Converts _Ch to its digit value in _Base, or returns -1 when it is not a digit there; _this
    /// is not read. Base 8 accepts '0' to '7', any other base accepts '0' to '9', and base 16 also
    /// accepts 'a' to 'f' and 'A' to 'F'.
    /// </summary>
    internal unsafe static int msh(std.qk* _this, sbyte _Ch, int _Base)
    {
        if (_Base != 8)
        {
            if (48 <= _Ch && _Ch <= 57)
            {
                return _Ch - 48;
            }
        }
        else
        {
            // (byte)(_Ch + 208) equals _Ch - 48 modulo 256, so the test passes only for codes 48
            // to 55; '8' (56) gives 8, fails the test and returns -1.
            return (byte)(_Ch + 208) <= 7u ? _Ch - 48 : -1;
        }

        // Reached for non-octal bases when _Ch is not a decimal digit; only base 16 has letters
        // left to try.
        if (_Base != 16)
        {
            return -1;
        }

        // (byte)(_Ch + 159) is _Ch - 97, which is at most 5 only for 'a' to 'f'; subtracting 87
        // maps 'c' (99) to 12.
        if ((byte)(_Ch + 159) <= 5u)
        {
            return _Ch - 87;
        }

        // (byte)(_Ch + 191) is _Ch - 65, which is at most 5 only for 'A' to 'F'; subtracting 55
        // maps 'F' (70) to 15.
        if ((byte)(_Ch + 191) <= 5u)
        {
            return _Ch - 55;
        }

        return -1;
    }

    /// <summary>
    /// Multiplies x by y in the AES field. Each timesN comes from the previous one by the xtime
    /// step: shift left, then XOR 27 (0x1B) when bit 7 was set. The multiples picked by bits 0 to 4
    /// of y are then XORed together, so higher bits of y are ignored. For x = 2 and y = 3 the
    /// result is times2 ^ x = 4 ^ 2 = 6.
    /// </summary>
    internal unsafe static int muq(AESCrypt* _this, int x, int y)
    {
        int times2 = (x >> 7 & 1) * 27 ^ x << 1;
        int times4 = (times2 >> 7 & 1) * 27 ^ times2 << 1;
        int times8 = (times4 >> 7 & 1) * 27 ^ times4 << 1;
        int times16 = (times8 >> 7 & 1) * 27 ^ times8 << 1;
        return times16 * (y >> 4 & 1) ^ times8 * (y >> 3 & 1) ^ times4 * (y >> 2 & 1) ^ (y >> 1 & 1) * times2 ^ (y & 1) * x;
    }

    /// <summary>
    /// Releases what self's first field points at through osy, skipping a null pointer; myt, myu,
    /// nbv, ngv, nhk and njq use the same guard with their own release routine.
    /// </summary>
    internal unsafe static void muu(std.abd* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            osy(address);
        }
    }

    internal unsafe static void muz(std.zw* self)
    {
        mwq(self);
    }

    internal unsafe static void mvf(std.abl* self)
    {
        mww(self);
    }

    internal unsafe static void mvg(std.abp* self)
    {
        mye((std.abu*)self, (std.aca*)self);
    }

    internal unsafe static void mvo(std.zv* self)
    {
        mxa(self);
    }

    /// <summary>
    /// Returns the std.fh pointer held in self's first field without changing it.
    /// </summary>
    internal unsafe static std.fh* mvs(std.zu* self)
    {
        return (std.fh*)*(ulong*)self;
    }

    internal unsafe static void mvv(std.zu* self)
    {
        mxc(self);
    }

    /// <summary>
    /// Two values of this kind are equal exactly when their stored 64-bit pointers match; nothing
    /// else is compared.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool mvx(std.hy* _Left, std.hy* _Right)
    {
        return *(ulong*)_Left == *(ulong*)_Right;
    }

    /// <summary>
    /// Stores _Parg in self and ignores _Pvector; mwo, mwp and mwu do the same for other element
    /// types.
    /// </summary>
    internal unsafe static std.abw* mwl(std.abw* self, byte* _Parg, std._Container_base0* _Pvector)
    {
        *(ulong*)self = (ulong)_Parg;
        return self;
    }

    internal unsafe static std.abg* mwo(std.abg* self, xrefTableSubsection* _Parg, std._Container_base0* _Pvector)
    {
        *(ulong*)self = (ulong)_Parg;
        return self;
    }

    internal unsafe static std.aam* mwp(std.aam* self, ulong* _Parg, std._Container_base0* _Pvector)
    {
        *(ulong*)self = (ulong)_Parg;
        return self;
    }

    internal unsafe static std.aam* mws(std.zw* source, std.aam* result)
    {
        *(ulong*)result = *(ulong*)source;
        return result;
    }

    /// <summary>
    /// Keeps only the node pointer and drops _Plist; mwy does the same.
    /// </summary>
    internal unsafe static std.aby* mwt(std.aby* self, std.abt* _Pnode, std.abu* _Plist)
    {
        *(ulong*)self = (ulong)_Pnode;
        return self;
    }

    internal unsafe static std.abj* mwu(std.abj* self, std.fh* _Parg, std._Container_base0* _Pvector)
    {
        *(ulong*)self = (ulong)_Parg;
        return self;
    }

    internal unsafe static std.abo* mwy(std.abo* self, std.tp* _Pnode, std.th* _Plist)
    {
        *(ulong*)self = (ulong)_Pnode;
        return self;
    }

    /// <summary>
    /// Maps _Mode bits to a different bit set. A clear bit 0 yields 4, a clear bit 1 adds 2, bit 3
    /// adds 8 and bit 2 adds 16. _Mode 0 gives 6, _Mode 3 gives 0, and _Mode 12 gives 30.
    /// </summary>
    internal static int mxf(int _Mode)
    {
        int flags = 0;
        int initial;
        // The tests are inverted, so output bits 4 and 2 appear when the input bits are absent,
        // not when they are present.
        initial = (_Mode & 1) != 0 ? flags : 4;
        flags = initial;
        if ((_Mode & 2) == 0)
        {
            flags |= 2;
        }

        if ((_Mode & 8) != 0)
        {
            flags |= 8;
        }

        if ((_Mode & 4) != 0)
        {
            flags |= 16;
        }

        return flags;
    }

    /// <summary>
    /// mya, myg and myq, like mpd, return at once and leave the range and allocator untouched.
    /// </summary>
    internal unsafe static void mya(ulong* _First, ulong* _Last, std.abx* _Al)
    {
        return;
    }

    internal unsafe static void myg(xrefTableSubsection* _First, xrefTableSubsection* _Last, std.acb* _Al)
    {
        return;
    }

    internal unsafe static void myq(std.abk* _First, std.abk* _Last, std.acd* _Al)
    {
        return;
    }

    internal unsafe static void myt(std.acj* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            mmo(address);
        }
    }

    internal unsafe static void myu(std.ack* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            mxc(address);
        }
    }

    /// <summary>
    /// Allocates _Count 96-byte nodes. 192153584101141162 is the floor of 2^64 / 96, the largest
    /// count whose byte size still fits in a ulong.
    /// </summary>
    internal unsafe static std.abt* myv(std.aca* _this, ulong _Count)
    {
        if (_Count > 192153584101141162UL)
        {
            kch();
        }

        ulong byteSize = _Count * 96;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.abt*)memory;
    }

    internal unsafe static void myx(std.acm* self)
    {
        moq((std.xw*)self);
    }

    internal unsafe static void myz(std.acn* self)
    {
        moq((std.xw*)self);
    }

    /// <summary>
    /// 32-byte std.fh elements, limited and routed exactly as in mnq.
    /// </summary>
    internal unsafe static std.fh* mzd(std.abr* _this, ulong _Count)
    {
        if (_Count > 576460752303423487UL)
        {
            kch();
        }

        ulong byteSize = _Count * 32;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.fh*)memory;
    }

    /// <summary>
    /// Reads *_Val once and hands it with the bounds to __std_find_trivial_8, returning that
    /// helper's pointer as is.
    /// </summary>
    internal unsafe static ulong* mzf(ulong* _First, ulong* _Last, ulong* _Val)
    {
        ulong value = *_Val;
        return (ulong*)__std_find_trivial_8(_First, _Last, value);
    }

    /// <summary>
    /// self holds a pointer to a builder. The builder's first field is passed to msk with a zero
    /// second argument and then cleared; a null self field skips both steps.
    /// </summary>
    internal unsafe static void nab(std.acv* self)
    {
        std.ade* builder;
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            builder = (std.ade*)address;
            msk(*(ulong*)builder, 0uL);
            *(ulong*)builder = 0u;
        }
    }

    internal unsafe static void nai(std.acx* self)
    {
        nav(self);
    }

    /// <summary>
    /// 16-byte elements. The limit 1152921504606846975 is 2^60 - 1, so _Count * 16 cannot exceed
    /// 2^64 - 16; nds and nfl use the same limit.
    /// </summary>
    internal unsafe static xrefTableSubsection* nam(std.acb* _this, ulong _Count)
    {
        if (_Count > 1152921504606846975UL)
        {
            kch();
        }

        ulong byteSize = _Count * 16;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (xrefTableSubsection*)memory;
    }

    /// <summary>
    /// 8-byte elements with a limit of 2^61 - 1, the same ceiling njd uses.
    /// </summary>
    internal unsafe static ulong* nap(std.abx* _this, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            kch();
        }

        ulong byteSize = _Count * 8;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (ulong*)memory;
    }

    internal unsafe static void naq(std.acz* self)
    {
        nar((std.act*)self);
    }

    internal unsafe static void nbq(std.acq._Grp_t* _First, std.acq._Grp_t* _Last, std.adb* _Al)
    {
        return;
    }

    internal unsafe static void nbr(std._Loop_vals_t* _First, std._Loop_vals_t* _Last, std.adc* _Al)
    {
        return;
    }

    internal unsafe static void nbv(std.adg* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            moq(address);
        }
    }

    internal unsafe static void ndm(std.adn* self)
    {
        return;
    }

    internal unsafe static std._Loop_vals_t* nds(std.adc* _this, ulong _Count)
    {
        if (_Count > 1152921504606846975UL)
        {
            kch();
        }

        ulong byteSize = _Count * 16;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std._Loop_vals_t*)memory;
    }

    /// <summary>
    /// A byte value above 127 can never equal an sbyte element compared as an integer, so _Last is
    /// returned without scanning; otherwise __std_find_trivial_1 searches the range.
    /// </summary>
    internal unsafe static sbyte* nek(sbyte* _First, sbyte* _Last, byte* _Val)
    {
        byte value = *_Val;
        return value > 127 ? _Last : (sbyte*)__std_find_trivial_1(_First, _Last, value);
    }

    internal unsafe static void nfb(std.ado* self)
    {
        return;
    }

    internal unsafe static void nfc(std.adp* self)
    {
        return;
    }

    internal unsafe static void nfd(std.adq* self)
    {
        nfr(self);
    }

    internal unsafe static std.acq._Grp_t* nfl(std.adb* _this, ulong _Count)
    {
        if (_Count > 1152921504606846975UL)
        {
            kch();
        }

        ulong byteSize = _Count * 16;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.acq._Grp_t*)memory;
    }

    /// <summary>
    /// 24-byte elements. 768614336404564650 is the floor of 2^64 / 24, and njf uses the same limit.
    /// </summary>
    internal unsafe static std.abk* nfp(std.acd* _this, ulong _Count)
    {
        if (_Count > 768614336404564650UL)
        {
            kch();
        }

        ulong byteSize = _Count * 24;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.abk*)memory;
    }

    internal unsafe static void ngc(std.ade* _this)
    {
        std.adi* memory = (std.adi*)@new(80ul);
        bool constructed = false;
        std.adi* node;
        try
        {
            node = memory == null ? null : ngw(memory, std._Node_type._N_class, std._Node_flags._Fl_none);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(memory, 80ul);
            }
        }

        // nct is called outside the try, after construction succeeded, so a failure inside nct
        // does not free the node here.
        nct(_this, (std._Node_base*)node);
    }

    /// <summary>
    /// Same pattern as ngc, with a 48-byte block built by ngx with no flags.
    /// </summary>
    internal unsafe static void ngf(std.ade* _this)
    {
        std.ads* memory = (std.ads*)@new(48ul);
        bool constructed = false;
        std.ads* node;
        try
        {
            node = memory == null ? null : ngx(memory, std._Node_flags._Fl_none);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(memory, 48ul);
            }
        }

        nct(_this, (std._Node_base*)node);
    }

    internal unsafe static void ngv(std.adr* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            nas(address);
        }
    }

    internal unsafe static void nhk(std.adt* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            nfr(address);
        }
    }

    /// <summary>
    /// Assigns _Right to _Left by running kjv on _Left and then mfz. The identity check skips both
    /// when the two are the same object, so kjv never runs on the source that mfz would then read.
    /// </summary>
    internal unsafe static std.fh* qtb(std.fh* _Left, std.fh* _Right)
    {
        if (((nint)_Left) == ((nint)_Right))
        {
            return _Left;
        }

        kjv(_Left);
        mfz(_Left, _Right);
        return _Left;
    }

    internal static ulong nja(ulong val)
    {
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695UL ^ (val << 8);
        val = ((val >> 16) ^ (val << 16)) & 281470681808895UL ^ (val << 16);
        return (uint)(val >> 32) | (val << 32);
    }

    internal unsafe static std.un* njd(std.um* _this, ulong _Count)
    {
        if (_Count > 2305843009213693951UL)
        {
            kch();
        }

        ulong byteSize = _Count * 8;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.un*)memory;
    }

    internal unsafe static std.up* njf(std.uo* _this, ulong _Count)
    {
        if (_Count > 768614336404564650UL)
        {
            kch();
        }

        ulong byteSize = _Count * 24;
        void* memory = byteSize >= 4096 ? kci(byteSize) : byteSize != 0 ? @new(byteSize) : (void*)null;
        return (std.up*)memory;
    }

    internal unsafe static void nji(std.aem* self)
    {
        return;
    }

    internal unsafe static void njj(std.aen* self)
    {
        njn((std.aeo*)self);
    }

    internal unsafe static void njq(std.uj._Clear_guard* self)
    {
        ulong address = *(ulong*)self;
        if (address != 0)
        {
            njr(address);
        }
    }

    internal static ulong njy(ulong val)
    {
        val = ((val >> 8) ^ (val << 8)) & 71777214294589695UL ^ (val << 8);
        val = ((val >> 16) ^ (val << 16)) & 281470681808895UL ^ (val << 16);
        return (uint)(val >> 32) | (val << 32);
    }

    /// <summary>
    /// Passes values to nkf for me.m_locations in a fixed order: 0, 1 and 4, then whatever nkb
    /// adds, then nkc's three values, and finally 2048, 206848, 32768 and 409640. The values are
    /// not sorted here.
    /// </summary>
    internal unsafe static void nka(NortaRo.PartitionScanner me)
    {
        Coll.Index.aeu* locations = me.m_locations;
        nkf(locations, 0ul);
        nkf(locations, 1ul);
        nkf(locations, 4ul);
        nkb(me);
        nkc(me);
        nkf(locations, 2048ul);
        nkf(locations, 206848ul);
        nkf(locations, 32768ul);
        nkf(locations, 409640ul);
    }

    /// <summary>
    /// Adds 34, 40 and 48 to me.m_locations; nka calls it after nkb.
    /// </summary>
    internal unsafe static void nkc(NortaRo.PartitionScanner me)
    {
        nkf(me.m_locations, 34ul);
        nkf(me.m_locations, 40ul);
        nkf(me.m_locations, 48ul);
    }

    /// <summary>
    /// nkl, nkx, nlj and nlu each view their partition as CDeepAbstract and call kfa.
    /// </summary>
    internal unsafe static void nkl(CDeepExtPartition* partition)
    {
        kfa((CDeepAbstract*)partition);
    }

    /// <summary>
    /// Accepts any block without reading buffer, size or nblock; nlm and nlw behave the same way,
    /// and nla does nothing.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool nkp(CDeepExtPartition* _this, byte* buffer, int size, ulong nblock)
    {
        return true;
    }

    /// <summary>
    /// Allocates 72 bytes and constructs a CDeepExtPartition through nkj with a null sbyte pointer
    /// and zero. If nkj throws, ___CxxCallUnwindDelDtor runs kbq on the block; the result is
    /// returned as CObject*.
    /// </summary>
    internal unsafe static CObject* nkr()
    {
        CDeepExtPartition* memory = (CDeepExtPartition*)@new(72ul);
        bool constructed = false;
        CDeepExtPartition* partition;
        try
        {
            partition = memory == null ? null : nkj(memory, (sbyte*)0, 0uL);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delegate*<void*, void> destructor = (delegate*<void*, void>)(&kbq);
                ___CxxCallUnwindDelDtor(destructor, memory);
            }
        }

        return (CObject*)partition;
    }

    /// <summary>
    /// nks, nle, nlq and nma all return kfd(), while nmi returns nng().
    /// </summary>
    internal unsafe static CRuntimeClass* nks()
    {
        return kfd();
    }

    internal unsafe static void nkx(CDeepFatPartition* partition)
    {
        kfa((CDeepAbstract*)partition);
    }

    internal unsafe static void nla(CDeepFatPartition* _this, byte* buf, int size, ulong nblock)
    {
        return;
    }

    /// <summary>
    /// Same factory pattern, with a 64-byte block and nkv.
    /// </summary>
    internal unsafe static CObject* nld()
    {
        CDeepFatPartition* memory = (CDeepFatPartition*)@new(64ul);
        bool constructed = false;
        CDeepFatPartition* partition;
        try
        {
            partition = memory == null ? null : nkv(memory, (sbyte*)0, 0uL);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delegate*<void*, void> destructor = (delegate*<void*, void>)(&kbq);
                ___CxxCallUnwindDelDtor(destructor, memory);
            }
        }

        return (CObject*)partition;
    }

    internal unsafe static CRuntimeClass* nle()
    {
        return kfd();
    }

    internal unsafe static void nlj(CDeepHfspPartition* partition)
    {
        kfa((CDeepAbstract*)partition);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool nlm(CDeepHfspPartition* _this, byte* buffer, int size, ulong nblock)
    {
        return true;
    }

    /// <summary>
    /// Same factory pattern, with a 104-byte block built by nlh.
    /// </summary>
    internal unsafe static CObject* nlp()
    {
        CDeepHfspPartition* memory = (CDeepHfspPartition*)@new(104ul);
        bool constructed = false;
        CDeepHfspPartition* partition;
        try
        {
            partition = memory == null ? null : nlh(memory, (sbyte*)0, 0uL);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delegate*<void*, void> destructor = (delegate*<void*, void>)(&kbq);
                ___CxxCallUnwindDelDtor(destructor, memory);
            }
        }

        return (CObject*)partition;
    }

    internal unsafe static CRuntimeClass* nlq()
    {
        return kfd();
    }

    internal unsafe static void nlu(CDeepNtfsPartition* partition)
    {
        kfa((CDeepAbstract*)partition);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool nlw(CDeepNtfsPartition* _this, byte* buffer, int size, ulong nblock)
    {
        return true;
    }

    internal unsafe static CRuntimeClass* nma()
    {
        return kfd();
    }

    /// <summary>
    /// Same factory pattern, with a 136-byte CDeepScanner built by nmd with two zero arguments.
    /// </summary>
    internal unsafe static CObject* nmh()
    {
        CDeepScanner* memory = (CDeepScanner*)@new(136ul);
        bool constructed = false;
        CDeepScanner* scanner;
        try
        {
            scanner = memory == null ? null : nmd(memory, 0uL, 0uL);
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delegate*<void*, void> destructor = (delegate*<void*, void>)(&kbq);
                ___CxxCallUnwindDelDtor(destructor, memory);
            }
        }

        return (CObject*)scanner;
    }

    internal unsafe static CRuntimeClass* nmi()
    {
        return nng();
    }

    /// <summary>
    /// Tries The Sleuth Kit's file system detection on one partition in this order: NTFS, FAT, FFS,
    /// ext, ISO 9660, then HFS. The first non-null handle wins, so a volume more than one probe
    /// would accept opens as the earlier type. Null is returned when none matches.
    /// </summary>
    internal unsafe static TSK_FS_INFO* smartOpen(TSK_VS_PART_INFO* nextPart)
    {
        TSK_FS_INFO* fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_NTFS_DETECT);
        if (fs == null)
        {
            fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT_DETECT);
            if (fs == null)
            {
                fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FFS_DETECT);
                if (fs == null)
                {
                    fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT_DETECT);
                    if (fs == null)
                    {
                        fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_ISO9660_DETECT);
                        if (fs == null)
                        {
                            fs = tsk_fs_open_vol(nextPart, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_HFS_DETECT);
                        }
                    }
                }
            }
        }

        return fs;
    }

    /// <summary>
    /// Same probe order as smartOpen, applied to an image at offset off.
    /// </summary>
    internal unsafe static TSK_FS_INFO* smartOpenImg(TSK_IMG_INFO* img, long off)
    {
        TSK_FS_INFO* fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_NTFS_DETECT);
        if (fs == null)
        {
            fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT_DETECT);
            if (fs == null)
            {
                fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FFS_DETECT);
                if (fs == null)
                {
                    fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT_DETECT);
                    if (fs == null)
                    {
                        fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_ISO9660_DETECT);
                        if (fs == null)
                        {
                            fs = tsk_fs_open_img(img, off, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_HFS_DETECT);
                        }
                    }
                }
            }
        }

        return fs;
    }

    /// <summary>
    /// Probes for a volume system at offset 0, trying GPT, DOS, Mac, BSD and Sun tables in that
    /// order. It returns the first that opens, or null if none does.
    /// </summary>
    internal unsafe static TSK_VS_INFO* smartVS(TSK_IMG_INFO* img_info)
    {
        TSK_VS_INFO* vs = tsk_vs_open(img_info, 0uL, TSK_VS_TYPE_ENUM.TSK_VS_TYPE_GPT);
        if (vs == null)
        {
            vs = tsk_vs_open(img_info, 0uL, TSK_VS_TYPE_ENUM.TSK_VS_TYPE_DOS);
            if (vs == null)
            {
                vs = tsk_vs_open(img_info, 0uL, TSK_VS_TYPE_ENUM.TSK_VS_TYPE_MAC);
                if (vs == null)
                {
                    vs = tsk_vs_open(img_info, 0uL, TSK_VS_TYPE_ENUM.TSK_VS_TYPE_BSD);
                    if (vs == null)
                    {
                        vs = tsk_vs_open(img_info, 0uL, TSK_VS_TYPE_ENUM.TSK_VS_TYPE_SUN);
                    }
                }
            }
        }

        return vs;
    }
}
