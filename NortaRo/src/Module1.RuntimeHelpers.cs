/*
 * Gathers static helpers that bridge native and managed code: raw array allocators with an
 * overflow guard, wrappers that free a native pointer and then null it, XML encoding selection and
 * conversion dispatch, and scan callbacks that poll the shared Scanner's cancel flag. onm batches
 * deep-scan results and hands them to the shared SessionManager at most once every ten seconds.
 * undeleteVault pulls files from the admin service into a scan session. A licensing group builds
 * an activation POST, parses its query-string reply into a property-list dictionary, and runs an
 * RSA public-exponent operation on received bytes. Module-load helpers run native DllMain attach
 * and detach and raise load exceptions.
 */
using j;

using k;

using ATL;

using std;

using pugi;

using pugi.impl.u;

using CAtaSmart;

using NortaRo;

using Claunia.PropertyList;

using Microsoft.Win32;

using System;

using System.Collections.Generic;

using System.Collections.Specialized;

using System.Threading.Tasks;


using System.ComponentModel;


using System.Text;

using System.Runtime.ExceptionServices;

using System.Runtime.Versioning;

using System.Runtime.CompilerServices;

using System.Runtime.InteropServices;

using System.Security;

using System.IO;

using System.Numerics;


using System.Net.Http;

using System.Globalization;

using System.Web;

using System.Security.Cryptography;


internal partial class Module1 
{
    
    /// <summary>
    /// Returns 1 when both slots hold the same pointer, including two nulls. It returns 0 when
    /// exactly one is null. When both are non-null and differ, it returns 1 only if osk, given the
    /// first pointer and osd's result for the second, returns zero.
    /// </summary>
    static unsafe int nnd(ba** pElement1, ba** pElement2)
    {
        ulong element1;
        ulong element2;
        element1 = (ulong)(*pElement1);
        element2 = (ulong)(*pElement2);
        if (element1 != element2)
        {
            if (element1 != 0L)
            {
                if (element2 != 0L)
                {
                    ba* other = (ba*)element2;
                    return osk(element1, osd((cy*)other)) == 0 ? 1 : 0;
                }
            }
        }
        else
        {
            return 1;
        }
        return 0;
    }

    
    static unsafe CRuntimeClass* nnf()
    {
        return pbw();
    }

    
    static unsafe void nnj(CAbstract* pOb, CArchive* ar)
    {
        return;
    }

    
    /// <summary>
    /// Allocates 80 bytes and constructs them with nof. If nof throws, `constructed` stays false
    /// and the finally block releases the raw memory through kbq, so a failed constructor does not
    /// leak. A null allocation yields a null result without calling nof.
    /// </summary>
    static unsafe CObject* nol()
    {
        CAbstractFile* memory = (CAbstractFile*)@new(80UL);
        bool constructed = false;
        CAbstractFile* pObject;
        try
        {
            if (memory != null)
            {
                pObject = nof(memory);
            }
            else
            {
                pObject = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), (void*)memory);
            }
        }
        return (CObject*)pObject;
    }

    
    /// <summary>
    /// Same pattern as nol but with 144 bytes and noq as the constructor. The finally block frees
    /// the memory only when construction threw.
    /// </summary>
    static unsafe CObject* nov()
    {
        CAbstractFolder* memory = (CAbstractFolder*)@new(144UL);
        bool constructed = false;
        CAbstractFolder* pObject;
        try
        {
            if (memory != null)
            {
                pObject = noq(memory);
            }
            else
            {
                pObject = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&kbq), (void*)memory);
            }
        }
        return (CObject*)pObject;
    }

    
    /// <summary>
    /// Writes a length prefix and then exactly that many raw bytes from the string buffer. A reader
    /// must consume the length first. Returning the archive lets calls be chained.
    /// </summary>
    static unsafe CArchive* npm(CArchive* ar, dl* str)
    {
        AfxWriteStringLength(ar, (ulong)oug((dm*)str), 0U);
        sbyte* pString;
        uint length = (uint)oug((dm*)str);
        pString = otn((dm*)str);
        osn(ar, (void*)pString, length);
        return ar;
    }

    
    /// <summary>
    /// Only a zero `rs` triggers printError. Any other value returns silently, and the other
    /// arguments are ignored.
    /// </summary>
    static unsafe void endReset(void* P_0, uint rs, void* rsp, _fault_error_t_* er)
    {
        if (rs == 0U)
        {
            printError(er);
        }
        return;
    }

    
    /// <summary>
    /// Ignores `current` and `total` and always reports a zero range with no message to the shared
    /// scanner.
    /// </summary>
    static unsafe void nqt(QuickExfatProgress* me, void* service, ulong current, ulong total)
    {
        Scanner.shared.ReportScanProgress(new RangeWithStage(0UL, 0UL, null), false);
        return;
    }

    
    /// <summary>
    /// Returning false asks the native scan to stop. The result is driven only by the shared cancel
    /// flag, so every stage and item counter is ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool nqy(ScanListener* pThis, ulong currentStage, ulong totalStages, ulong currentItem, ulong totalItems)
    {
        bool result;
        result = Scanner.shared.isCancelled == false;
        return result;
    }

    
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool nqz(ScanListener* pThis, std.fh* dirFullPath, ulong dirMftNumber)
    {
        bool result;
        result = Scanner.shared.isCancelled == false;
        return result;
    }

    
    /// <summary>
    /// Always returns true, so this callback never stops the native scan, even after a cancel.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool nrb(ScanListener* pThis, std.fh* dirFullPath, ulong dirMftNumber)
    {
        return true;
    }

    
    /// <summary>
    /// Frees the buffer and then clears the slot, so a second call on the same object sees null and
    /// does nothing instead of freeing twice.
    /// </summary>
    static unsafe void nrp(_bstr_t* bstr)
    {
        void* data;
        data = *(void**)bstr;
        if (data == null)
        {
            return;
        }
        nrr(data);
        *(void**)bstr = null;
        return;
    }

    
    static unsafe void nsf(EXTERNAL_DISK_INFO* v)
    {
        osf((ba*)v);
        return;
    }

    
    static unsafe void nwi(afj* a)
    {
        nxr(a, 0L, -1L);
        return;
    }

    
    static unsafe void nwp(afk* a)
    {
        nxs(a, 0L, -1L);
        return;
    }

    
    static unsafe void nwv(afl* a)
    {
        nxu(a, 0L, -1L);
        return;
    }

    
    static unsafe void nxa(afm* a)
    {
        nxv(a, 0L, -1L);
        return;
    }

    
    static unsafe void nyg(CStringArray* array)
    {
        pcm(array, 0L, -1L);
        return;
    }

    
    /// <summary>
    /// Copies with bounds checks in the style of memcpy_s. A zero source size succeeds before any
    /// null check. A null pointer sets errno and returns 22 (EINVAL). A destination smaller than
    /// the source returns 34 (ERANGE). memmove is used so overlapping ranges copy correctly.
    /// </summary>
    static unsafe int nyh(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
    {
        if (_SourceSize == 0L)
        {
            return 0;
        }
        if (_Destination == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_Source == null)
        {
            *_errno() = 22;
            _invalid_parameter_noinfo();
            return 22;
        }
        if (_DestinationSize < _SourceSize)
        {
            *_errno() = 34;
            _invalid_parameter_noinfo();
            return 34;
        }
        memmove(_Destination, _Source, _SourceSize);
        return 0;
    }

    
    static unsafe void nyj(CComCriticalSection* a)
    {
        return;
    }

    
    /// <summary>
    /// Returns 0 when pcn succeeds. On failure it turns GetLastError into an HRESULT: values that
    /// are zero or negative as int pass through, and others become 0x80070000 OR'd with the low 16
    /// bits. For example, error 8 gives 0x80070008.
    /// </summary>
    static unsafe int nyk(CComCriticalSection* section)
    {
        uint error;
        int c;
        c = 0;
        if (pcn((_RTL_CRITICAL_SECTION*)section, 0U, 0U) == 0)
        {
            error = GetLastError();
            if ((int)error <= 0)
            {
                c = (int)error;
            }
            else
            {
                c = (int)(error & 65535U | 2147942400U);
            }
        }
        return c;
    }

    
    /// <summary>
    /// Turns a pointer created from a GCHandle back into its managed target. `as` makes the result
    /// null when the target is not a ListContainer.
    /// </summary>
    static unsafe ListContainer nyx(void* raw)
    {
        GCHandle gcHandle;
        gcHandle = GCHandle.FromIntPtr((nint)raw);
        return gcHandle.Target as ListContainer;
    }

    
    static unsafe void nzd(agh* a)
    {
        nzi((agj*)a, (agk*)a);
        return;
    }

    
    /// <summary>
    /// Serializes the property-list object to binary plist bytes through a memory stream. A null
    /// input returns null instead of an empty array.
    /// </summary>
    static byte[] nze(NSObject input)
    {
        if ((object)input == null)
        {
            return null;
        }
        using (MemoryStream memoryStream = new MemoryStream())
        {
            BinaryPropertyListWriter.Write(memoryStream, input);
            return memoryStream.ToArray();
        }
    }

    
    /// <summary>
    /// Allocates room for `_Count` 32-byte elements. The limit is the largest count whose product
    /// still fits in a ulong, and kch is called when it is exceeded. Sizes of 4096 bytes or more go
    /// through kci, smaller ones through new, and zero gives null. For example, 200 elements is
    /// 6400 bytes and goes to kci.
    /// </summary>
    static unsafe agn* nzk(agk* a, ulong _Count)
    {
        if (_Count > 576460752303423487L)
        {
            kch();
        }
        ulong size = _Count * 32;
        void* data;
        if (size >= 4096UL)
        {
            data = kci(size);
        }
        else if (size != 0UL)
        {
            data = @new(size);
        }
        else
        {
            data = null;
        }
        return (agn*)data;
    }

    
    static unsafe void nzn(agp* a)
    {
        nzq((agq*)a);
        return;
    }

    
    static unsafe void nzp(agr* a)
    {
        nzq((agq*)a);
        return;
    }

    
    static unsafe void oaz(agt* a)
    {
        ocb((agy*)a, (agz*)a);
        return;
    }

    
    static unsafe ahe* ocg(ahe* pointer, ahc* _Pnode, agy* _Plist)
    {
        *(ahc**)pointer = _Pnode;
        return pointer;
    }

    
    /// <summary>
    /// Same sizing rule as nzk with 32-byte elements. For example, 10 elements is 320 bytes and
    /// goes through new, while zero elements returns null without allocating.
    /// </summary>
    static unsafe ahc* och(agz* a, ulong _Count)
    {
        if (_Count > 576460752303423487L)
        {
            kch();
        }
        ulong size = _Count * 32;
        void* data;
        if (size >= 4096UL)
        {
            data = kci(size);
        }
        else if (size != 0UL)
        {
            data = @new(size);
        }
        else
        {
            data = null;
        }
        return (ahc*)data;
    }

    
    static unsafe void oco(ahg* a)
    {
        ocr((ahh*)a);
        return;
    }

    
    static unsafe void ocq(ahi* a)
    {
        ocr((ahh*)a);
        return;
    }

    
    static unsafe void ocy(CDDCoreApp* app)
    {
        pcp((CWinApp*)app);
        return;
    }

    
    /// <summary>
    /// Calls pco and always reports 1, regardless of what pco did.
    /// </summary>
    static unsafe int odb(CDDCoreApp* app)
    {
        pco((CWinApp*)app);
        return 1;
    }

    
    static unsafe uint odc(CWinApp* app)
    {
        return 5000U;
    }

    
    static unsafe void* odd(CWinApp* app)
    {
        return null;
    }

    
    static unsafe uint ode(CWinApp* app)
    {
        return 0U;
    }

    
    /// <summary>
    /// Starts the bad-block handler on a new task and returns at once. The caller does not wait for
    /// the work to finish or observe its exceptions.
    /// </summary>
    static unsafe void addBadBlocks(IMG_RAW_INFO* img, int cnt)
    {
        new Task(DisksEnumerator.shared._addBadBlock, new DiskBadObject(img, cnt)).Start();
    }

    
    static unsafe void odp(ahq* a)
    {
        odr(a);
        return;
    }

    
    static unsafe void odz(TskDiskReader** _First, TskDiskReader** _Last, ahr* _Al)
    {
        return;
    }

    
    static unsafe void oea(RAID_IMG_INFO** _First, RAID_IMG_INFO** _Last, ahs* _Al)
    {
        return;
    }

    
    /// <summary>
    /// Allocates `_Count` 8-byte pointer slots. The limit is ulong.MaxValue divided by 8, and the
    /// same 4096-byte split between kci and new applies.
    /// </summary>
    static unsafe TskDiskReader** oeg(ahr* a, ulong _Count)
    {
        if (_Count > 2305843009213693951L)
        {
            kch();
        }
        ulong size = _Count * 8;
        void* data;
        if (size >= 4096UL)
        {
            data = kci(size);
        }
        else if (size != 0UL)
        {
            data = @new(size);
        }
        else
        {
            data = null;
        }
        return (TskDiskReader**)data;
    }

    
    /// <summary>
    /// Same 8-byte pointer-slot allocation as oeg, typed for RAID image entries.
    /// </summary>
    static unsafe RAID_IMG_INFO** oek(ahs* a, ulong _Count)
    {
        if (_Count > 2305843009213693951L)
        {
            kch();
        }
        ulong size = _Count * 8;
        void* data;
        if (size >= 4096UL)
        {
            data = kci(size);
        }
        else if (size != 0UL)
        {
            data = @new(size);
        }
        else
        {
            data = null;
        }
        return (RAID_IMG_INFO**)data;
    }

    
    static int _AfxInitManaged()
    {
        return 0;
    }

    
    static unsafe void* oen(ulong size)
    {
        return malloc(size);
    }

    
    static unsafe void oeo(void* ptr)
    {
        free(ptr);
    }

    
    static xml_encoding ofe()
    {
        return xml_encoding.encoding_utf16_le;
    }

    
    /// <summary>
    /// Resolves an encoding request. wchar becomes UTF-16 LE through ofe, generic UTF-16 and UTF-32
    /// become their little-endian forms, and any other explicit encoding is returned as is. Only
    /// encoding_auto reaches ofh, which inspects the content bytes.
    /// </summary>
    static unsafe xml_encoding ofi(xml_encoding encoding, void* contents, ulong size)
    {
        if (encoding == xml_encoding.encoding_wchar)
        {
            return ofe();
        }
        if (encoding == xml_encoding.encoding_utf16)
        {
            return xml_encoding.encoding_utf16_le;
        }
        if (encoding == xml_encoding.encoding_utf32)
        {
            return xml_encoding.encoding_utf32_le;
        }
        if (encoding != xml_encoding.encoding_auto)
        {
            return encoding;
        }
        return ofh((byte*)contents, size);
    }

    
    /// <summary>
    /// Dispatches to one converter per concrete encoding, so it expects an encoding already
    /// resolved by ofi. Any other value, including auto or the generic UTF-16 and UTF-32, returns
    /// false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool ofl(sbyte** out_buffer, ulong* out_length, xml_encoding encoding, void* contents, ulong size, [MarshalAs(UnmanagedType.U1)] bool is_mutable)
    {
        if (encoding == xml_encoding.encoding_utf8)
        {
            return ofj(out_buffer, out_length, contents, size, is_mutable);
        }
        if (encoding == xml_encoding.encoding_utf16_le)
        {
            return olg(out_buffer, out_length, contents, size, default(ahv));
        }
        if (encoding == xml_encoding.encoding_utf16_be)
        {
            return olh(out_buffer, out_length, contents, size, default(ahw));
        }
        if (encoding == xml_encoding.encoding_utf32_le)
        {
            return oli(out_buffer, out_length, contents, size, default(ahx));
        }
        if (encoding == xml_encoding.encoding_utf32_be)
        {
            return olj(out_buffer, out_length, contents, size, default(ahy));
        }
        if (encoding == xml_encoding.encoding_latin1)
        {
            return ofk(out_buffer, out_length, contents, size, is_mutable);
        }
        return false;
    }

    
    static unsafe xml_attribute* oga(xml_attribute* _this)
    {
        *(void**)_this = null;
        return _this;
    }

    
    static unsafe void ogb(xml_attribute*** arg1)
    {
        return;
    }

    
    /// <summary>
    /// An attribute handle is empty when its single stored pointer is null. ogm applies the same
    /// test to nodes.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool ogd(xml_attribute* attribute)
    {
        bool result;
        result = *(void**)attribute == null;
        return result;
    }

    
    static unsafe xml_attribute* ogh(xml_attribute* attribute, [MarshalAs(UnmanagedType.U1)] bool rhs)
    {
        ogi(attribute, rhs);
        return attribute;
    }

    
    static unsafe xml_node* ogj(xml_node* _this)
    {
        *(void**)_this = null;
        return _this;
    }

    
    static unsafe void ogk(xml_node*** arg1)
    {
        return;
    }

    
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool ogm(xml_node* node)
    {
        bool result;
        result = *(void**)node == null;
        return result;
    }

    
    /// <summary>
    /// Builds a text handle by copying the node's inner pointer into `r`. Both handles then refer
    /// to the same native node.
    /// </summary>
    static unsafe xml_text* ogt(xml_node* context, xml_text* r)
    {
        *(void**)r = *(void**)context;
        return r;
    }

    
    /// <summary>
    /// A parse status of zero counts as success. Any other status returns false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe bool ogz(xml_parse_result* parseResult)
    {
        return *(int*)parseResult == 0;
    }

    
    static unsafe void ohb(xml_document* document)
    {
        ohd(document);
        return;
    }

    
    /// <summary>
    /// Returns true for any number other than zero or NaN. For example, -1.5 gives true, while 0.0
    /// and NaN give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static bool ohw(double value)
    {
        return value != 0.0 && _isnan(value) == 0;
    }

    
    static unsafe void oil()
    {
        _atexit_m((delegate*<void>)(&oim));
        return;
    }

    
    static unsafe void okf(xpath_node*** arg1)
    {
        return;
    }

    
    /// <summary>
    /// Destroys the compiled query implementation and nulls the slot, so a second call does
    /// nothing.
    /// </summary>
    static unsafe void okm(xpath_query* query)
    {
        void* impl;
        impl = *(void**)query;
        if (impl == null)
        {
            return;
        }
        okb(impl);
        *(void**)query = null;
        return;
    }

    
    /// <summary>
    /// Picks the median of three nodes under `pred` as a less-than test. Suppose the order is c
    /// &lt; a &lt; b with arguments a, b, c. No swap happens first. Then c &lt; b moves middle to
    /// c, and c &lt; a moves middle to a, so a, the median, is returned.
    /// </summary>
    static unsafe xpath_node* omp(xpath_node* first, xpath_node* middle, xpath_node* last, document_order_comparator* pred)
    {
        if (oht(pred, middle, first))
        {
            xpath_node* temp;
            temp = middle;
            middle = first;
            first = temp;
        }
        if (oht(pred, last, middle))
        {
            middle = last;
        }
        if (oht(pred, middle, first))
        {
            middle = first;
        }
        return middle;
    }

    
    /// <summary>
    /// Same median-of-three selection as omp, using the duplicate comparator as the ordering.
    /// </summary>
    static unsafe xpath_node* oms(xpath_node* first, xpath_node* middle, xpath_node* last, duplicate_comparator* pred)
    {
        if (ohu(pred, middle, first))
        {
            xpath_node* temp;
            temp = middle;
            middle = first;
            first = temp;
        }
        if (ohu(pred, last, middle))
        {
            middle = last;
        }
        if (ohu(pred, middle, first))
        {
            middle = first;
        }
        return middle;
    }

    
    static unsafe void ond(xpath_ast_node* b, xpath_node_set_raw* ns, xml_attribute_struct* a, xml_node_struct* p, xpath_allocator* alloc, [MarshalAs(UnmanagedType.U1)] bool once, aih v)
    {
        ojc(b, ns, p, alloc);
        return;
    }

    
    static unsafe void one(xpath_ast_node* b, xpath_node_set_raw* ns, xml_attribute_struct* a, xml_node_struct* p, xpath_allocator* alloc, [MarshalAs(UnmanagedType.U1)] bool once, aii v)
    {
        ojc(b, ns, p, alloc);
        return;
    }

    
    static unsafe void ong(xpath_ast_node* a, xpath_node_set_raw* ns, xml_node_struct* n, xpath_allocator* alloc, [MarshalAs(UnmanagedType.U1)] bool once, aik tag)
    {
        ojc(a, ns, n, alloc);
        return;
    }

    
    /// <summary>
    /// A zero `tr` resets the throttle timestamp so the next batch is not held back by the
    /// ten-second wait. Otherwise the deep scanner's finds for this read buffer are appended to
    /// `rez`.
    /// </summary>
    static unsafe void onm(ulong tr, ulong nblock, int process, List<AbstractFSObject> rez, byte* actualReadBuf, DBScannerSession scan, uint sector_size, DiskInfo disk, DoWorkEventArgs e)
    {
        if (tr == 0L)
        {
            SessionManager.lastProcess = 0;
        }
        else
        {
            List<AbstractFSObject> list;
            list = scan.deepScanner.getFilesFrom((void*)actualReadBuf, tr, nblock, process != 0);
            if (list != null && list.Count > 0)
            {
                rez.AddRange(list);
            }
        }
        uint result;
        result = GetTickCount();
        // Flushes only when files are pending and more than 10000 ms have passed on GetTickCount.
        // The unsigned subtraction still gives the right gap after the tick counter wraps.
        if (rez.Count > 0)
        {
            if (result - SessionManager.lastProcess > 10000U)
            {
                SessionManager.lastProcess = result;
                TSK_FS_INFO* fileSystem;
                fileSystem = disk.fs.tskFS();
                List<AbstractFSObject>.Enumerator enumerator;
                enumerator = rez.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    do
                    {
                        AbstractFile current;
                        // The cast assumes every pending entry is an AbstractFile; any other type
                        // throws InvalidCastException. Each file is resized against the file
                        // system and marked as a good recovery chance before the cancel check, so
                        // these steps still run after a cancel.
                        current = (AbstractFile)enumerator.Current;
                        current.fixSize(fileSystem);
                        RecoveryChance.setFileRecoveryChance(current, RECOVERY_CHANCE.RC_GOOD);
                        if (Scanner.shared.isCancelled == false)
                        {
                            if (current.isFoundPartition())
                            {
                                AbstractFilePlace filePlace;
                                filePlace = current.filePlace;
                                if (filePlace != null)
                                {
                                    if (filePlace.size > 0)
                                    {
                                        ulong vra;
                                        // The partition's first block is turned into a byte
                                        // offset. For example, start block 2048 with 512-byte
                                        // sectors gives 1048576. A quick scan of live and deleted
                                        // files then runs on the new virtual partition.
                                        vra = current.filePlace.m_block[0].startBlock * sector_size;
                                        DiskInfo diskInfo2;
                                        diskInfo2 = disk.addVirtualPartition(vra);
                                        if (diskInfo2 != null)
                                        {
                                            if (Scanner.shared.isCancelled == false)
                                            {
                                                if (diskInfo2.canQuickScan)
                                                {
                                                    QuickScanArgument quickScanArgument;
                                                    quickScanArgument = new QuickScanArgument();
                                                    DoWorkEventArgs doWorkEventArgs;
                                                    doWorkEventArgs = new DoWorkEventArgs(quickScanArgument);
                                                    quickScanArgument.scanLive = true;
                                                    quickScanArgument.scanDeleted = true;
                                                    quickRecovery(diskInfo2, doWorkEventArgs);
                                                    // Only the first quick-scan result is kept. Later
                                                    // ones never overwrite an earlier result.
                                                    if (e.Result == null)
                                                    {
                                                        e.Result = doWorkEventArgs.Result;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    while (enumerator.MoveNext());
                }
                // The batch is copied before `rez` is cleared, so the processor gets its own list
                // while the caller keeps reusing `rez`.
                List<AbstractFSObject> list2;
                list2 = new List<AbstractFSObject>(rez);
                rez.Clear();
                SessionManager.shared._processList(list2);
            }
        }
        return;
    }

    
    /// <summary>
    /// Falls back to the selected disk when none is given, and reports errors through e.Result
    /// instead of throwing. Only disks with canProtected set are scanned. Otherwise it stops with
    /// the "not supported" message.
    /// </summary>
    internal static void undeleteVault(DiskInfo disk, DoWorkEventArgs e)
    {
        if (disk == null)
        {
            disk = DisksEnumerator.shared.selected;
        }
        if (disk == null || disk.disk == null)
        {
            e.Result = "Error: partition/disk is not selected!";
            return;
        }
        DiskInfo disk2;
        disk2 = disk.disk;
        if (disk.canProtected)
        {
            disk.fs.NstopQFind();
            string a;
            a = DiskInfo.fixFileName(disk.label);
            // The label, with a leading backslash, becomes the base that each recovered file name
            // is combined with through mja.
            a = string.Concat("\\", a);
            DBScannerSession dBScannerSession;
            dBScannerSession = SessionManager.shared._currentScan();
            // A new session is created already marked completed, with scan type 2 and no deep
            // scanner, and with the partition's offset, size and disk ID. An existing current
            // session is reused unchanged.
            if (dBScannerSession == null)
            {
                dBScannerSession = SessionManager.shared._createScan();
                if (dBScannerSession == null)
                {
                    e.Result = "Error: cant create new scan";
                    return;
                }
                dBScannerSession.completed = true;
                dBScannerSession.scanType = 2;
                dBScannerSession.partOffset = disk.offset;
                dBScannerSession.partSize = disk.size;
                dBScannerSession.diskUID = disk.diskUID;
                dBScannerSession.deepScanner = null;
            }
            // The value is ES_CONTINUOUS combined with ES_SYSTEM_REQUIRED, which keeps the system
            // from sleeping while the vault files are fetched and processed.
            SetThreadExecutionState(2147483649U);
            Scanner.shared.ReportScanProgress(new RangeWithStage(0UL, 0UL, Localizer.LocalizeString("msg0696")), true);
            List<AbstractFSObject> rVFiles;
            rVFiles = DisksEnumerator.m_AdminAccess.DDServ.getRVFiles(disk.DevicePath);
            if (rVFiles != null)
            {
                int num;
                num = rVFiles.Count;
                if (num != 0)
                {
                    int d;
                    d = 0;
                    if (d < num)
                    {
                        do
                        {
                            AbstractFile file;
                            file = (AbstractFile)rVFiles[d];
                            file.fileCategory = 4;
                            file.fileName = mja(a, file._fileName);
                            d++;
                        }
                        while (d < num);
                    }
                    // Waits for processing to finish so the bad-block count and the sleep state
                    // are updated only after the whole list is handled.
                    SessionManager.shared._processList(rVFiles);
                    SessionManager.shared._waitForProcessListFinished();
                }
            }
            dBScannerSession.badBlocksCount = disk2.badBlocks;
            // A session of type 16 returns without the ES_CONTINUOUS-only call below, which would
            // otherwise clear the keep-awake request.
            if (dBScannerSession.scanType == 16)
            {
                return;
            }
            SetThreadExecutionState(2147483648U);
            return;
        }
        e.Result = "Error: vault scan is not supported";
        return;
    }

    
    static unsafe void onq(aiy.reference* reference)
    {
        return;
    }

    
    static unsafe int* onr(aiz* A_0)
    {
        return(int*)A_0;
    }

    
    static unsafe aiy* ont(aiy* A_0, ulong _Val)
    {
        *(uint*)A_0 = (uint)_Val;
        return A_0;
    }

    
    static unsafe aiv* ooa(aiv* _this, ajd* _Pnode, ajb* _Plist)
    {
        *(ajd**)_this = _Pnode;
        return _this;
    }

    
    static unsafe void oob(aix* A_0)
    {
        *(void**)A_0 = ooi((ajc*)A_0);
        return;
    }

    
    static unsafe ajd* ook(ajc* a, ulong _Count)
    {
        if (_Count > 384307168202282325L)
        {
            kch();
        }
        ulong size = _Count * 48;
        void* data;
        if (size >= 4096UL)
        {
            data = kci(size);
        }
        else if (size != 0UL)
        {
            data = @new(size);
        }
        else
        {
            data = null;
        }
        return (ajd*)data;
    }

    
    static unsafe void ooq(aji* a)
    {
        oot((ajj*)a);
        return;
    }

    
    static unsafe void oos(ajk* a)
    {
        oot((ajj*)a);
        return;
    }

    
    /// <summary>
    /// Returns the longest common directory of the two backslash paths, or sPath itself when it is
    /// a single character, equals fPath, or is a parent of fPath. Example: "\a\b\c" and "\a\b\d"
    /// split into "", a, b, c and "", a, b, d. Matching stops at index 3, and the result is "\a\b".
    /// </summary>
    static string apath(string sPath, string fPath)
    {
        if (sPath.Length != 1)
        {
            if (sPath != fPath)
            {
                if (fPath.StartsWith(string.Concat(sPath, "\\")) == false)
                {
                    string[] array;
                    array = sPath.Split('\\');
                    string[] array2;
                    array2 = fPath.Split('\\');
                    ulong num;
                    num = 1;
                    // Index 0 holds the empty text before the leading backslash, so the comparison
                    // starts at 1. A count of 1 means no shared folder, and the root "\" is
                    // returned.
                    while (num < (ulong)Math.Min(array.Length, array2.Length) && array[(int)num] == array2[(int)num])
                    {
                        num++;
                    }
                    if (num > 1)
                    {
                        Array.Resize<string>(ref array, (int)num);
                        return string.Join("\\", array);
                    }
                    return "\\";
                }
            }
        }
        return sPath;
    }

    
    static unsafe void opb()
    {
        _atexit_m((delegate*<void>)(&opc));
        return;
    }

    
    static unsafe void opd(msclr.interop.details.ajn* A_0)
    {
        osy(*(void**)A_0);
        return;
    }

    
    /// <summary>
    /// Reads the Windows InstallDate value. Any failure returns 0: a missing key, a missing value
    /// (the null cast throws), a non-int value, or denied access.
    /// </summary>
    static int oph()
    {
        RegistryKey registryKey;
        int date;
        date = 0;
        try
        {
            registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false);
            if (registryKey != null)
            {
                date = (int)registryKey.GetValue("InstallDate");
            }
        }
        catch (Exception)
        {
        }
        return date;
    }

    
    /// <summary>
    /// Sends the extra query parameters plus the hid, key, product ID and version as a UTF-8
    /// form-encoded POST with a 30-second timeout. The caller must await the returned task.
    /// UriBuilder only normalizes the URL text.
    /// </summary>
    internal static Task<HttpResponseMessage> opk(string url, string hid, string m_key, string m_productId, string m_productVersion, string extQuery)
    {
        HttpClient httpClient;
        httpClient = new HttpClient();
        HttpClient httpClient2;
        httpClient2 = httpClient;
        httpClient2.Timeout = TimeSpan.FromSeconds(30.0);
        UriBuilder uriBuilder;
        uriBuilder = new UriBuilder(url);
        NameValueCollection collection;
        collection = HttpUtility.ParseQueryString(extQuery);
        collection["hid"] = hid;
        collection["license_key_code"] = m_key;
        collection["product_id"] = m_productId;
        collection["product_version"] = m_productVersion;
        HttpRequestMessage httpRequestMessage;
        httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uriBuilder.ToString());
        string text;
        text = collection.ToString();
        HttpContent httpContent;
        httpContent = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
        httpContent.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
        httpRequestMessage.Content = httpContent;
        httpRequestMessage.Headers.Add("User-Agent", "activator");
        return httpClient2.SendAsync(httpRequestMessage);
    }

    
    /// <summary>
    /// Parses a query-string reply into a dictionary, using only the first value of each key and
    /// skipping empty values. A key-less item such as a bare "x" makes the whole result null.
    /// </summary>
    internal static NSDictionary opl(string s)
    {
        NameValueCollection nameValueCollection;
        nameValueCollection = HttpUtility.ParseQueryString(s);
        NSDictionary result;
        result = new NSDictionary();
        foreach (string key in nameValueCollection)
        {
            if (key == null)
            {
                return null;
            }
            string value = nameValueCollection.GetValues(key)[0];
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }
            // A serverDate derived from an earlier serverTime wins over a later serverDate item. A
            // serverDate that comes first is still overwritten by a later serverTime.
            if (key == "serverDate" && result.ContainsKey("serverDate"))
            {
                continue;
            }
            result[key] = NSObject.Wrap((object)value);
            if (key == "serverTime")
            {
                // serverTime is read as Unix seconds. For example, "86400" yields a serverDate of
                // 1970-01-02. If parsing fails, serverTime itself is removed.
                try
                {
                    NSNumber seconds = new NSNumber(value);
                    DateTime serverDate = DateTime.UnixEpoch.AddSeconds(seconds.ToDouble());
                    result["serverDate"] = NSObject.Wrap((object)serverDate);
                }
                catch (Exception)
                {
                    result.Remove(key);
                }
            }
            // These keys must be in "yyyy-MM-dd" form and are stored as NSDate. Unparsable values
            // are removed rather than kept as strings.
            if (key == "activationDate" || key == "serverDate" || key == "nextActivation")
            {
                try
                {
                    NSDate nSDate;
                    nSDate = new NSDate(DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
                    result[key] = nSDate;
                }
                catch (Exception)
                {
                    result.Remove(key);
                }
            }
        }
        return result;
    }

    
    /// <summary>
    /// Treats the bytes as a big-endian unsigned number. Reversing gives the little-endian order
    /// BigInteger expects. The extra zero byte keeps it positive, so {0x80} becomes 128, not -128.
    /// </summary>
    static BigInteger opm(byte[] data)
    {
        byte[] reversed;
        reversed = (byte[])data.Clone();
        Array.Reverse(reversed);
        byte[] array;
        int num;
        num = reversed.Length;
        array = new byte[num + 1];
        Array.Copy(reversed, array, num);
        BigInteger result;
        result = new BigInteger(array);
        return result;
    }

    
    /// <summary>
    /// Raises the data to the key's public exponent modulo its modulus. It then strips padding:
    /// ToByteArray is little-endian, so the loop runs from the most significant byte, skips
    /// everything up to the first zero byte, and collects bytes until the next zero.
    /// </summary>
    internal static byte[] opn(RSA rsa, byte[] cipherData)
    {
        BigInteger m;
        m = opm(cipherData);
        RSAParameters rSAParameters;
        rSAParameters = rsa.ExportParameters(false);
        BigInteger bigInteger;
        bigInteger = opm(rSAParameters.Exponent);
        BigInteger bigInteger2;
        bigInteger2 = opm(rSAParameters.Modulus);
        BigInteger bigInteger3;
        bigInteger3 = BigInteger.ModPow(m, bigInteger, bigInteger2);
        byte[] array;
        array = bigInteger3.ToByteArray();
        bool flag;
        flag = false;
        List<byte> list;
        list = new List<byte>();
        int i;
        i = array.Length - 1;
        while (i >= 0)
        {
            if (!flag)
            {
                if (array[i] == 0)
                {
                    flag = true;
                }
            }
            else
            {
                byte b;
                b = array[i];
                if (b == 0)
                {
                    return list.ToArray();
                }
                list.Add(b);
            }
            i--;
        }
        // Reaching the end without a second zero returns what was collected. No bytes after a
        // zero, or no zero at all, returns null.
        if (list.Count > 0)
        {
            return list.ToArray();
        }
        return null;
    }

    
    /// <summary>
    /// Runs the native raw DllMain with reason 1 (process attach) and returns its argument
    /// unchanged. opu runs it with reason 0 (process detach).
    /// </summary>
    static unsafe PostRawDllMain* ops(PostRawDllMain* startup)
    {
        RawDllMain(null, 1U, null);
        return startup;
    }

    
    static unsafe void opu()
    {
        RawDllMain(null, 0U, null);
        return;
    }

    
    static void opv(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    
    static void opw(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    
    static void opw(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    
    static void opx(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    
    /// <summary>
    /// The native DllMain reason is neither 0 (detach) nor 1 (attach), so managed code is not
    /// running inside loader attach or detach.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static bool __scrt_is_safe_for_managed_code()
    {
        uint reason;
        reason = __scrt_native_dllmain_reason;
        return reason != 0 && reason != 1;
    }

    
    [SecuritySafeCritical]
    static unsafe int oqb(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    
    /// <summary>
    /// Returns true when oqc holds and jwi is unset. Otherwise it requires oqd, an unset jwo, and a
    /// native startup state of zero.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    static bool oqe()
    {
        if (oqc() && !jwi)
        {
            return true;
        }
        return oqd() && !jwo && (int)__scrt_current_native_startup_state == 0;
    }
}
