using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Constructors, destructors and runtime-class descriptors of the native MFC objects that the
/// Create*/GetBaseClass factories of Module1 build (CDeepX, CAbstractFile, CScannerRezult...).
///
/// Layout kept by these objects (x64): offset 0 holds the runtime class of the object (the
/// place of the C++ vtable pointer, which a managed build has none of), offset 8 the owning
/// scanner, offset 16 the first block; the rest of the object starts zeroed.
/// </summary>
internal partial class Module1
{
    private const int NativeObjectClassOffset = 0;
    private const int NativeObjectScannerOffset = 8;
    private const int NativeObjectBlockOffset = 16;

    // MFC CRuntimeClass (x64): m_lpszClassName 0, m_nObjectSize 8, m_wSchema 12,
    // m_pfnCreateObject 16, m_pfnGetBaseClass 24, m_pNextClass 32, m_pClassInit 40.
    private const int RuntimeClassSize = 48;

    private static IntPtr s_objectClass;
    private static IntPtr s_abstractClass;
    private static IntPtr s_deepAbstractClass;

    /// <summary>
    /// Builds a CRuntimeClass descriptor once and keeps it for the life of the process, as the
    /// static descriptor of IMPLEMENT_DYNAMIC would be. Schema 0xFFFF marks a class that is not
    /// serializable on its own.
    /// </summary>
    private static unsafe CRuntimeClass* RuntimeClassDescriptor(ref IntPtr slot, string className, int objectSize, delegate*<CRuntimeClass*> getBaseClass)
    {
        IntPtr existing = Volatile.Read(ref slot);
        if (existing != IntPtr.Zero)
        {
            return (CRuntimeClass*)existing;
        }
        byte* rc = (byte*)NativeMemory.AllocZeroed((nuint)RuntimeClassSize);
        *(IntPtr*)rc = Marshal.StringToCoTaskMemAnsi(className);
        *(int*)(rc + 8) = objectSize;
        *(uint*)(rc + 12) = 0xFFFFu;
        *(void**)(rc + 24) = getBaseClass;
        existing = Interlocked.CompareExchange(ref slot, (IntPtr)rc, IntPtr.Zero);
        if (existing != IntPtr.Zero)
        {
            Marshal.FreeCoTaskMem(*(IntPtr*)rc);
            NativeMemory.Free(rc);
            return (CRuntimeClass*)existing;
        }
        return (CRuntimeClass*)rc;
    }

    private static unsafe CRuntimeClass* NoBaseClass()
    {
        return null;
    }

    /// <summary>
    /// RUNTIME_CLASS(CObject): the root, with no base class.
    /// </summary>
    internal static unsafe CRuntimeClass* nng()
    {
        return RuntimeClassDescriptor(ref s_objectClass, "CObject", 8, &NoBaseClass);
    }

    /// <summary>
    /// RUNTIME_CLASS(CAbstract), the base of the native file and folder objects.
    /// </summary>
    internal static unsafe CRuntimeClass* pbw()
    {
        return RuntimeClassDescriptor(ref s_abstractClass, "CAbstract", 24, &nng);
    }

    /// <summary>
    /// RUNTIME_CLASS(CDeepAbstract), the base of every CDeepX carver.
    /// </summary>
    internal static unsafe CRuntimeClass* kfd()
    {
        return RuntimeClassDescriptor(ref s_deepAbstractClass, "CDeepAbstract", 24, &nng);
    }

    /// <summary>
    /// The deleting half of a CObject destructor: frees the object's storage. It is what the
    /// factories hand to the unwinder when a constructor throws.
    /// </summary>
    internal static unsafe void kbq(void* p)
    {
        DeleteObject(p);
    }

    /// <summary>
    /// Common constructor body: zeroes the whole object, then records the runtime class, the
    /// scanner and the first block.
    /// </summary>
    private static unsafe void ConstructNativeObject(void* self, ulong objectSize, CRuntimeClass* runtimeClass, void* scanner, ulong block)
    {
        NativeMemory.Clear(self, (nuint)objectSize);
        *(CRuntimeClass**)((byte*)self + NativeObjectClassOffset) = runtimeClass;
        *(void**)((byte*)self + NativeObjectScannerOffset) = scanner;
        *(ulong*)((byte*)self + NativeObjectBlockOffset) = block;
    }

    /// <summary>
    /// ~CDeepAbstract: detaches the carver from its scanner and clears its position. The base
    /// object owns no heap memory of its own; the storage itself is freed by the caller.
    /// </summary>
    internal static unsafe void kfa(CDeepAbstract* self)
    {
        if (self == null)
        {
            return;
        }
        *(void**)((byte*)self + NativeObjectScannerOffset) = null;
        *(ulong*)((byte*)self + NativeObjectBlockOffset) = 0UL;
        *(CRuntimeClass**)((byte*)self + NativeObjectClassOffset) = null;
    }

    /// <summary>
    /// CDeepAbstract::Serialize: the carver's persistent state is its first block, written as 8
    /// bytes.
    /// </summary>
    internal static unsafe void kfg(CDeepAbstract* self, CArchive* ar)
    {
        CArchive.Write(ar, (byte*)self + NativeObjectBlockOffset, 8U);
    }

    /// <summary>
    /// CScannerRezult(): an empty result (400 bytes) of the CObject family.
    /// </summary>
    internal static unsafe CScannerRezult* jya(CScannerRezult* self)
    {
        ConstructNativeObject(self, 400UL, nng(), null, 0UL);
        return self;
    }

    /// <summary>
    /// CAbstractFile(): an empty file record (80 bytes).
    /// </summary>
    internal static unsafe CAbstractFile* nof(CAbstractFile* self)
    {
        ConstructNativeObject(self, 80UL, pbw(), null, 0UL);
        return self;
    }

    /// <summary>
    /// CAbstractFolder(): an empty folder record (144 bytes).
    /// </summary>
    internal static unsafe CAbstractFolder* noq(CAbstractFolder* self)
    {
        ConstructNativeObject(self, 144UL, pbw(), null, 0UL);
        return self;
    }

    /// <summary>
    /// CDeepScanner(offset, size): the scanner object (136 bytes) over a byte range; the range
    /// takes the places of scanner and block.
    /// </summary>
    internal static unsafe CDeepScanner* nmd(CDeepScanner* self, ulong offset, ulong size)
    {
        ConstructNativeObject(self, 136UL, nng(), (void*)offset, size);
        return self;
    }

    /// <summary>
    /// CDeepExtPartition(scanner, block): 72 bytes.
    /// </summary>
    internal static unsafe CDeepExtPartition* nkj(CDeepExtPartition* self, sbyte* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    /// <summary>
    /// CDeepFatPartition(scanner, block): 64 bytes.
    /// </summary>
    internal static unsafe CDeepFatPartition* nkv(CDeepFatPartition* self, sbyte* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    /// <summary>
    /// CDeepHfspPartition(scanner, block): 104 bytes.
    /// </summary>
    internal static unsafe CDeepHfspPartition* nlh(CDeepHfspPartition* self, sbyte* scanner, ulong block)
    {
        ConstructNativeObject(self, 104UL, kfd(), scanner, block);
        return self;
    }

    // CDeepX(CDeepScanner* scanner, ulong block); the size is that of the factory's @new.

    internal static unsafe CDeepAAC* kdw(CDeepAAC* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 136UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepAEP* kgn(CDeepAEP* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepAIF* khh(CDeepAIF* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepAMR* kia(CDeepAMR* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepASF* kjx(CDeepASF* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 96UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepBKF* kkp(CDeepBKF* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepBPN* klr(CDeepBPN* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepC4D* kmb(CDeepC4D* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepCST* knj(CDeepCST* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepDMF* kok(CDeepDMF* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 88UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepDOC* kpg(CDeepDOC* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 96UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepDV* kvy(CDeepDV* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepFH* kza(CDeepFH* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepFLV* lab(CDeepFLV* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepFP7* lav(CDeepFP7* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepGIF* lbf(CDeepGIF* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepIND* ldg(CDeepIND* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepJPG* les(CDeepJPG* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 256UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepKDBX* lfp(CDeepKDBX* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepM2TS* lgq(CDeepM2TS* self, CDeepScanner* scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), scanner, block);
        return self;
    }

    internal static unsafe CDeepMB* lha(CDeepMB* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMDB* lhr(CDeepMDB* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMID* lic(CDeepMID* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMKV* lim(CDeepMKV* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMLV* lix(CDeepMLV* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMOV* ljw(CDeepMOV* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 456UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepMPG* lml(CDeepMPG* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepOGG* loj(CDeepOGG* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 352UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepPDF* lpy(CDeepPDF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepPNG* lqr(CDeepPNG* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 192UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepPSD* lrs(CDeepPSD* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 96UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepPTF* lvg(CDeepPTF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 64UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepR3D* lvq(CDeepR3D* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepRAR* lwb(CDeepRAR* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 104UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepRIFF* lxp(CDeepRIFF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 80UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepRMF* lxy(CDeepRMF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 72UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepRTF* lyt(CDeepRTF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 136UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepSmart* mas(CDeepSmart* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 192UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepSQLITE* mbf(CDeepSQLITE* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 88UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepTIFF* mda(CDeepTIFF* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 360UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepX3F* mgv(CDeepX3F* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 160UL, kfd(), (void*)scanner, block);
        return self;
    }

    internal static unsafe CDeepZIP* mhy(CDeepZIP* self, long scanner, ulong block)
    {
        ConstructNativeObject(self, 256UL, kfd(), (void*)scanner, block);
        return self;
    }
}
