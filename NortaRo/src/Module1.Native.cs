using System;
using System.Runtime.InteropServices;
using System.Text;
using NortaRo;

/// <summary>
/// The project's own native C parts that Module1 exposes to the managed classes: the exFAT deep
/// scan and loop states, the ReFS readers, the TSK disk reader, the vault "basket" values, the
/// LHA header test, the MP4 atom size and the partition scanner's probe locations.
/// </summary>
internal partial class Module1
{
    // --- exFAT -----------------------------------------------------------------------------------

    // _exfat_deepscan_t_ (1072 bytes): the owning session (its index) at 0, the file system it
    // was made ready with at 8, the scan state after it.
    private const ulong ExfatDeepscanSize = 1072UL;
    private const int ExfatDeepscanFs = 8;
    private const ulong ExfatXscanLoopSize = 80UL;

    /// <summary>
    /// Tears down a deep-scan state. The session word at 0 has been read by the caller, which
    /// hands it back with disownSafely__exfat_session after freeing the state; everything here
    /// is plain state and is cleared.
    /// </summary>
    internal static unsafe void scrap__exfat_deepscan(_exfat_deepscan_t_* dscan)
    {
        if (dscan == null)
        {
            return;
        }
        NativeMemory.Clear(dscan, (nuint)ExfatDeepscanSize);
    }

    /// <summary>
    /// Gives up the deep scan's hold on its exFAT session index; the same release as
    /// GlobalMembers.disownSafely__exfat_session, which ExfatSession uses.
    /// </summary>
    internal static unsafe void disownSafely__exfat_session(long center)
    {
        GlobalMembers.disownSafely__exfat_session((_exfat_index_t_*)center);
    }

    /// <summary>
    /// Attaches the TSK file system the deep scan reads its clusters from.
    /// </summary>
    internal static unsafe void makeReadyWithTskFs__exfat_deepscan(_exfat_deepscan_t_* dscan, TSK_FS_INFO* fs)
    {
        if (dscan == null)
        {
            return;
        }
        *(TSK_FS_INFO**)((byte*)dscan + ExfatDeepscanFs) = fs;
    }

    /// <summary>
    /// Tears down a cross-scan loop state (80 bytes of plain state); the caller frees it.
    /// </summary>
    internal static unsafe void scrap__exfat_xscan_loop(_exfat_xscan_loop_t_* loop)
    {
        if (loop == null)
        {
            return;
        }
        NativeMemory.Clear(loop, (nuint)ExfatXscanLoopSize);
    }

    // --- ReFS and TSK readers ----------------------------------------------------------------------

    /// <summary>
    /// Frees a ReFS deep scanner, which the C side allocates with malloc.
    /// </summary>
    internal static unsafe void free_refs_deep_scanner(RefsDeepScanner* scanner)
    {
        if (scanner != null)
        {
            free(scanner);
        }
    }

    /// <summary>
    /// Closes a ReFS file reader and frees it (C allocation). flags is the close mode of the C API;
    /// the managed restorer always passes 0.
    /// </summary>
    internal static unsafe void refsfdr_close(RefsFileReader* reader, int flags)
    {
        if (reader != null)
        {
            free(reader);
        }
    }

    /// <summary>
    /// Closes a TSK disk reader and frees it (C allocation). The image it reads belongs to the
    /// disk and is closed with the disk.
    /// </summary>
    internal static unsafe void tskdr_close(TskDiskReader* reader)
    {
        if (reader != null)
        {
            free(reader);
        }
    }

    // --- vault basket values ---------------------------------------------------------------------

    /// <summary>
    /// A basket value (frame) is carved from a rod, the one operator-new block that holds the
    /// value with everything it points to. The service packs each value into its own rod that
    /// starts with the frame, so the frame's address is the rod's.
    /// </summary>
    internal static unsafe void* getRod__basket_frame(_basket_value_t_* frame)
    {
        return frame;
    }

    /// <summary>
    /// Frees a rod and with it every value carved from it.
    /// </summary>
    internal static unsafe void demolish__basket_rod(void* rod)
    {
        if (rod != null)
        {
            delete(rod);
        }
    }

    // --- headers -----------------------------------------------------------------------------------

    /// <summary>
    /// Tests a buffer for an LHA/LZH member header: the method id "-lh?-" ("-lh0-" to "-lh7-",
    /// "-lhd-") or "-lz?-" ("-lzs-", "-lz4-", "-lz5-") at byte 2 and a header level of 0 to 2 at
    /// byte 20; a level 0 or 1 header must also carry a matching checksum at byte 1 over its
    /// header size at byte 0. Returns the header or null.
    /// </summary>
    internal static unsafe byte* lha_check_header(byte* buffer)
    {
        if (buffer == null)
        {
            return null;
        }
        if (buffer[2] != (byte)'-' || buffer[3] != (byte)'l' || buffer[6] != (byte)'-')
        {
            return null;
        }
        byte kind = buffer[4];
        byte method = buffer[5];
        if (kind == (byte)'h')
        {
            if (!((method >= (byte)'0' && method <= (byte)'7') || method == (byte)'d'))
            {
                return null;
            }
        }
        else if (kind == (byte)'z')
        {
            if (method != (byte)'s' && method != (byte)'4' && method != (byte)'5')
            {
                return null;
            }
        }
        else
        {
            return null;
        }
        byte level = buffer[20];
        if (level > 2)
        {
            return null;
        }
        if (level < 2)
        {
            int headerSize = buffer[0];
            if (headerSize < 22)
            {
                return null;
            }
            byte sum = 0;
            for (int i = 0; i < headerSize; i++)
            {
                sum += buffer[2 + i];
            }
            if (sum != buffer[1])
            {
                return null;
            }
        }
        return buffer;
    }

    /// <summary>
    /// The size of an MP4/QuickTime atom: the big-endian 32-bit size, or the 64-bit size that
    /// follows the type when the 32-bit size is 1.
    /// </summary>
    internal static unsafe ulong ljz(atom_header* header)
    {
        byte* p = (byte*)header;
        ulong size = ((ulong)p[0] << 24) | ((ulong)p[1] << 16) | ((ulong)p[2] << 8) | p[3];
        if (size != 1UL)
        {
            return size;
        }
        ulong large = 0UL;
        for (int i = 8; i < 16; i++)
        {
            large = (large << 8) | p[i];
        }
        return large;
    }

    /// <summary>
    /// ~CCryptInfo: the 416-byte record holds the PDF's keys and digests, which are wiped.
    /// </summary>
    internal static unsafe void msf(CCryptInfo* info)
    {
        if (info != null)
        {
            NativeMemory.Clear(info, 416);
        }
    }

    // --- partition probe locations -----------------------------------------------------------------

    // The location index is a sorted vector of sector numbers: {first, last, end}.

    /// <summary>
    /// Adds a sector to the partition scanner's probe locations, keeping them sorted and unique.
    /// </summary>
    internal static unsafe void nkf(void* locations, ulong sector)
    {
        ulong** v = (ulong**)locations;
        ulong* first = v[0];
        ulong* last = v[1];
        ulong* at = first;
        while (at < last && *at < sector)
        {
            at++;
        }
        if (at < last && *at == sector)
        {
            return;
        }
        ulong count = (ulong)(last - first);
        ulong capacity = (ulong)(v[2] - first);
        if (count == capacity)
        {
            ulong newCapacity = capacity == 0UL ? 8UL : capacity * 2UL;
            ulong* grown = (ulong*)NativeMemory.Alloc((nuint)(newCapacity * 8UL));
            ulong index = (ulong)(at - first);
            if (first != null)
            {
                Buffer.MemoryCopy(first, grown, newCapacity * 8UL, count * 8UL);
                NativeMemory.Free(first);
            }
            first = grown;
            at = first + index;
            last = first + count;
            v[0] = first;
            v[2] = first + newCapacity;
        }
        Buffer.MemoryCopy(at, at + 1, (ulong)(last - at) * 8UL, (ulong)(last - at) * 8UL);
        *at = sector;
        v[1] = last + 1;
    }

    /// <summary>
    /// Probes at the end of the scanned range: the backup GPT header in the last sector and the
    /// backup partition entries 33 sectors before the end.
    /// </summary>
    internal static unsafe void nkb(PartitionScanner me)
    {
        ulong total = me.m_sentinel;
        if (total == 0UL)
        {
            return;
        }
        nkf(me.m_locations, total - 1UL);
        if (total > 33UL)
        {
            nkf(me.m_locations, total - 33UL);
        }
    }
}
