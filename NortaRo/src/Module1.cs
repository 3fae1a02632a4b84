/*
 * Provides low-level support for a family of CObject-derived scanner classes. It has factories
 * that allocate a fixed-size block, construct an object in it and free the block if construction
 * throws, plus runtime-class accessors and allocators for container nodes, proxies and buffers. It
 * also has teardown forwarders, string and buffer helpers, and byte-order and 7-bit-per-byte
 * decoding. Failures converge on ThrowHResult: out-of-memory from the heap helpers, overflow from
 * MultiplyChecked and Win32 errors from ThrowLastError all end there. Each factory passes
 * DeleteObject as its unwind deleter. FreeContainerProxy deletes 16 bytes, matching the element
 * size that Allocate(std.dy*) hands out as a container proxy.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
	internal unsafe static CObject* CreateScannerResult()
	{
		CScannerRezult* memory = (CScannerRezult*)Module1.@new(400UL);
		bool constructed = false;
		CScannerRezult* result;
		try
		{
			if (memory != null)
			{
				result = Module1.jya(memory);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			// The constructed flag is still false only when the constructor threw. In that case the raw block
			// is released and the exception keeps propagating, so the storage does not leak.
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	/// <summary>
	/// Returns the runtime class from nng. DeepAbstractBaseClass makes the same call, while the
	/// other Deep base-class accessors use kfd instead.
	/// </summary>
	internal unsafe static CRuntimeClass* ScannerResultBaseClass()
	{
		return Module1.nng();
	}

	/// <summary>
	/// Returns the pointer stored in the reference's first field. The caller shares that buffer
	/// with the reference rather than receiving its own.
	/// </summary>
	internal unsafe static sbyte* GetAnsiBuffer(ATL.dh* ref_)
	{
		return *(sbyte**)ref_;
	}

	/// <summary>
	/// Runs jyu on the container first, then detaches its proxy pointer and deletes the 16-byte
	/// proxy block.
	/// </summary>
	internal unsafe static void FreeContainerProxy(std.dk* self)
	{
		Module1.jyu(self);
		std._Container_proxy* proxy = *(std._Container_proxy**)self;
		*(std._Container_proxy**)self = null;
		Module1.delete(proxy, 16UL);
	}

	/// <summary>
	/// Writes a length prefix followed by the character data, and returns the archive so calls can
	/// be chained.
	/// </summary>
	internal unsafe static CArchive* WriteStringToArchive(CArchive* self, ATL.ba* str)
	{
		// The count from otd goes to AfxWriteStringLength with flag 1, so the prefix counts
		// characters, not bytes.
		Module1.AfxWriteStringLength(self, (ulong)Module1.otd((ATL.cy*)str), 1);
		// Each character takes two bytes, so a 5-character string writes 10 data bytes after its
		// prefix. The product is narrowed to uint.
		uint byteCount = (uint)((ulong)Module1.otd((ATL.cy*)str) * 2UL);
		Module1.osn(self, Module1.osd((ATL.cy*)str), byteCount);
		return self;
	}

	/// <summary>
	/// Frees pBuff only when it is a separate block. When it equals the fixed buffer, that storage
	/// belongs to the caller and is left untouched.
	/// </summary>
	internal unsafe static void FreeAnsiBuffer(sbyte* pBuff, sbyte* pszFixedBuffer, int nFixedBufferLength)
	{
		if (pBuff != pszFixedBuffer)
		{
			Module1.free(pBuff);
		}
	}

	/// <summary>
	/// Frees the pointer held in the first field. The field itself keeps its old value.
	/// </summary>
	internal unsafe static void FreeWideHeap(ATL.dz* self)
	{
		Module1.free(*(void**)self);
	}

	internal unsafe static void FreeAnsiHeap(ATL.ea* self)
	{
		Module1.free(*(void**)self);
	}

	/// <summary>
	/// Allocates room for _Count elements of 4 bytes each.
	/// </summary>
	internal unsafe static std.dq* Allocate(std.dn* self, ulong _Count)
	{
		// 4611686018427387903 is ulong.MaxValue / 4, the largest count whose byte size still fits
		// in 64 bits. Any larger count reaches kch before the multiplication.
		if (_Count > 4611686018427387903UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 4UL;
		void* block;
		// Requests of 4096 bytes or more go through kci and smaller ones through @new. For
		// example, 1000 elements need 4000 bytes and use @new, while 1024 need 4096 and use kci.
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			// A zero count allocates nothing and returns null.
			block = null;
		}
		return (std.dq*)block;
	}

	/// <summary>
	/// Allocates nBytes with malloc for a wide-character buffer and stores the pointer in the first
	/// field of self.
	/// </summary>
	internal unsafe static void AllocateWideHeap(ATL.dz* self, ulong nBytes)
	{
		char* buffer = (char*)Module1.malloc(nBytes);
		// A null result is passed to ThrowHResult as the one code that it turns into
		// AfxThrowMemoryException.
		if (buffer == null)
		{
			Module1.ThrowHResult(-2147024882);
		}
		*(char**)self = buffer;
	}

	/// <summary>
	/// Works like AllocateWideHeap, but the stored pointer is typed as an 8-bit character buffer.
	/// </summary>
	internal unsafe static void AllocateAnsiHeap(ATL.ea* self, ulong nBytes)
	{
		sbyte* buffer = (sbyte*)Module1.malloc(nBytes);
		if (buffer == null)
		{
			Module1.ThrowHResult(-2147024882);
		}
		*(sbyte**)self = buffer;
	}

	/// <summary>
	/// Handles 16-byte elements, capped at ulong.MaxValue / 16. For example, 256 elements need
	/// exactly 4096 bytes and take the kci path.
	/// </summary>
	internal unsafe static std.dr* Allocate(std.dp* self, ulong _Count)
	{
		if (_Count > 1152921504606846975UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 16UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.dr*)block;
	}

	internal unsafe static std.dr** Allocate(std.ds* self, ulong _Count)
	{
		if (_Count > 2305843009213693951UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 8UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.dr**)block;
	}

	/// <summary>
	/// The body is empty, so nothing is written to the dump context.
	/// </summary>
	internal unsafe static void Dump(CObject* self, CDumpContext* dc)
	{
	}

	/// <summary>
	/// The body is empty, so no validity checks run.
	/// </summary>
	internal unsafe static void AssertValid(CObject* self)
	{
	}

	/// <summary>
	/// Returns 1 when osk reports 0 for the two strings and 0 otherwise. The result is therefore an
	/// equality flag, not an ordering.
	/// </summary>
	internal unsafe static int CompareElements(ATL.ba* pElement1, char** pElement2)
	{
		// A null argument on either side raises an invalid-argument exception before anything is
		// dereferenced.
		if (pElement1 == null || pElement2 == null)
		{
			Module1.AfxThrowInvalidArgException();
		}
		return (Module1.osk(pElement1, *pElement2) == 0) ? 1 : 0;
	}

	/// <summary>
	/// Multiplies two 64-bit values, reporting overflow through ThrowHResult instead of letting the
	/// product wrap.
	/// </summary>
	internal static ulong MultiplyChecked(ulong tLeft, ulong tRight)
	{
		ulong result = 0UL;
		// A zero left operand gives zero without reaching the division, so the bound check never
		// divides by zero.
		if (tLeft == 0UL)
		{
			result = 0UL;
		}
		else
		{
			// The product fits exactly when tRight is at most ulong.MaxValue / tLeft. For tLeft =
			// 3 the bound is 6148914691236517205, and a tRight one above it takes the throw path.
			if (18446744073709551615UL / tLeft >= tRight)
			{
				result = tLeft * tRight;
			}
			else
			{
				// This code differs from the one ThrowHResult maps to a memory exception, so it is
				// raised through AfxThrowOleException.
				Module1.ThrowHResult(-2147024362);
			}
		}
		return result;
	}

	/// <summary>
	/// The body is empty, so nothing is read from or written to the archive.
	/// </summary>
	internal unsafe static void Serialize(CObject* self, CArchive* ar)
	{
	}

	/// <summary>
	/// Turns the thread's last Win32 error into an HRESULT-style value and raises it through
	/// ThrowHResult.
	/// </summary>
	internal static void ThrowLastError()
	{
		uint lastError = Module1.GetLastError();
		uint hresult;
		// Zero, and values whose top bit is set (negative as int), are passed through unchanged.
		if ((int)lastError <= 0)
		{
			hresult = lastError;
		}
		else
		{
			// A positive code keeps its low 16 bits and receives the fixed high bits 2147942400.
			// Error 5 becomes 2147942405, which is -2147024891 as int.
			hresult = (lastError & 65535U) | 2147942400U;
		}
		Module1.ThrowHResult((int)hresult);
	}

	internal unsafe static void* AllocateObject(ulong nSize)
	{
		return Module1.@new(nSize);
	}

	/// <summary>
	/// Only the one value compared here becomes AfxThrowMemoryException. Every other value, success
	/// codes included, is handed to AfxThrowOleException.
	/// </summary>
	internal static void ThrowHResult(int hr)
	{
		if (hr == -2147024882)
		{
			Module1.AfxThrowMemoryException();
		}
		Module1.AfxThrowOleException(hr);
	}

	/// <summary>
	/// The factories pass this to ___CxxCallUnwindDelDtor to free a block whose constructor threw.
	/// </summary>
	internal unsafe static void DeleteObject(void* p)
	{
		Module1.delete(p);
	}

	/// <summary>
	/// The body is empty, so calling it releases nothing.
	/// </summary>
	internal unsafe static void DestroyObject(CObject* self)
	{
	}

	/// <summary>
	/// This overload and the std.fl overload below both have empty bodies.
	/// </summary>
	internal unsafe static void Release(std.fj._Bxty* self)
	{
	}

	internal unsafe static void Release(std.fl* self)
	{
	}

	/// <summary>
	/// Reports long.MaxValue as the largest element count.
	/// </summary>
	internal unsafe static ulong MaxSize(std.fh* self)
	{
		return 9223372036854775807UL;
	}

	/// <summary>
	/// DeepBaseClass01 through DeepBaseClass39, and every Deep base-class accessor except
	/// DeepAbstractBaseClass, return the same kfd runtime class.
	/// </summary>
	internal unsafe static CRuntimeClass* DeepBaseClass01()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass02()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass03()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass04()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Rebuilds a value from four bytes that each carry 7 data bits, most significant byte first,
	/// so the result is always below 2^28.
	/// </summary>
	internal static uint DecodeSynchsafe(uint dwValue)
	{
		uint result = 0U;
		uint byteIndex = 0U;
		while (byteIndex < 4U)
		{
			// A byte with its top bit set makes the whole result 0, so a return of 0 also covers
			// rejected input.
			if ((dwValue & 2147483648U) != 0U)
			{
				return 0U;
			}
			// For input 0x00000201 (513), the first two bytes add nothing, then the result becomes
			// 2 and finally (2 << 7) | 1 = 257.
			result = (((dwValue >> 24) & 127U) | (result << 7));
			// Shifting left by 8 brings the next byte to the top, where both the mask and the
			// bit-31 test read it.
			dwValue <<= 8;
			byteIndex += 1U;
		}
		return result;
	}

	/// <summary>
	/// Builds a CDeepAAC in a 136-byte block through kdw, called with null and 0, using the same
	/// null handling and unwind cleanup as CreateScannerResult.
	/// </summary>
	internal unsafe static CObject* CreateDeepAAC()
	{
		CDeepAAC* memory = (CDeepAAC*)Module1.@new(136UL);
		bool constructed = false;
		CDeepAAC* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kdw(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepAacBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Works like GetAnsiBuffer but returns the stored pointer as 2-byte characters.
	/// </summary>
	internal unsafe static char* GetWideBuffer(ATL.di* ref_)
	{
		return *(char**)ref_;
	}

	/// <summary>
	/// Frees pBuff only when it differs from the fixed buffer, which stays with its owner.
	/// </summary>
	internal unsafe static void FreeWideBuffer(char* pBuff, char* pszFixedBuffer, int nFixedBufferLength)
	{
		if (pBuff != pszFixedBuffer)
		{
			Module1.free(pBuff);
		}
	}

	/// <summary>
	/// Returns nng rather than the kfd class used by the concrete Deep accessors.
	/// </summary>
	internal unsafe static CRuntimeClass* DeepAbstractBaseClass()
	{
		return Module1.nng();
	}

	/// <summary>
	/// The base read reports failure for every request and never touches the buffer.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool AbstractReadBlock(CDeepAbstract* self, byte* buffer, int size, ulong nblock)
	{
		return false;
	}

	/// <summary>
	/// The base version ignores the block it is given.
	/// </summary>
	internal unsafe static void AbstractProcessBlock(CDeepAbstract* self, byte* buf, int size, ulong nblock)
	{
	}

	/// <summary>
	/// The base scan returns null for any media and offset.
	/// </summary>
	internal unsafe static CAbstractFile* AbstractScanMedia(CDeepAbstract* self, TSK_FS_INFO* media, long offset)
	{
		return null;
	}

	/// <summary>
	/// The base version returns null whatever extension, group or place it is given.
	/// </summary>
	internal unsafe static CAbstractFile* AbstractNewFile(CDeepAbstract* self, char* ext, char* grp, CAbstractFilePlace* fp)
	{
		return null;
	}

	/// <summary>
	/// Stores only the node pointer; the list argument does not enter the iterator.
	/// </summary>
	internal unsafe static std.gw* InitIterator(std.gw* self, std.gu* _Pnode, std.gq* _Plist)
	{
		*(std.gu**)self = _Pnode;
		return self;
	}

	internal unsafe static std.gu* Allocate(std.gr* self, ulong _Count)
	{
		if (_Count > 461168601842738790UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 40UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.gu*)block;
	}

	/// <summary>
	/// Both DestroyList overloads hand the list to kgf through the same std.gz view.
	/// </summary>
	internal unsafe static void DestroyList(std.gy* list)
	{
		Module1.kgf((std.gz*)list);
	}

	internal unsafe static void DestroyList(std.ha* list)
	{
		Module1.kgf((std.gz*)list);
	}

	/// <summary>
	/// Copies _SourceSize bytes with memmove, so overlapping ranges are allowed, after checking its
	/// arguments in a fixed order. It returns 0, or the same code it also stores through _errno.
	/// </summary>
	internal unsafe static int CopyMemorySafe(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
	{
		int result;
		// A zero-length request succeeds even with null pointers, because the pointers are checked
		// only after this.
		if (_SourceSize == 0UL)
		{
			result = 0;
		}
		else
		{
			// A null destination sets errno to 22, calls the invalid-parameter handler and returns
			// 22.
			if (_Destination == null)
			{
				*Module1._errno() = 22;
				Module1._invalid_parameter_noinfo();
				result = 22;
			}
			else
			{
				if (_Source == null)
				{
					*Module1._errno() = 22;
					Module1._invalid_parameter_noinfo();
					result = 22;
				}
				else
				{
					// Checked after both null tests: a destination smaller than the source reports
					// 34 and copies nothing, not even a partial range.
					if (_DestinationSize < _SourceSize)
					{
						*Module1._errno() = 34;
						Module1._invalid_parameter_noinfo();
						result = 34;
					}
					else
					{
						Module1.memmove(_Destination, _Source, _SourceSize);
						result = 0;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Builds a CDeepAEP in a 64-byte block through kgn.
	/// </summary>
	internal unsafe static CObject* CreateDeepAEP()
	{
		CDeepAEP* memory = (CDeepAEP*)Module1.@new(64UL);
		bool constructed = false;
		CDeepAEP* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kgn(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepAepBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass05()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepAIF in a 64-byte block through khh.
	/// </summary>
	internal unsafe static CObject* CreateDeepAIF()
	{
		CDeepAIF* memory = (CDeepAIF*)Module1.@new(64UL);
		bool constructed = false;
		CDeepAIF* result;
		try
		{
			if (memory != null)
			{
				result = Module1.khh(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepAifBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass06()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepAMR in an 80-byte block through kia.
	/// </summary>
	internal unsafe static CObject* CreateDeepAMR()
	{
		CDeepAMR* memory = (CDeepAMR*)Module1.@new(80UL);
		bool constructed = false;
		CDeepAMR* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kia(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepAmrBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass07()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Reports long.MaxValue - 1, one less than the std.fh overload.
	/// </summary>
	internal unsafe static ulong MaxSize(std.ia* self)
	{
		return 9223372036854775806UL;
	}

	internal unsafe static char* Allocate(std.ih* self, ulong _Count)
	{
		if (_Count > 9223372036854775807UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 2UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (char*)block;
	}

	/// <summary>
	/// This overload and the std.ir overload below have empty bodies.
	/// </summary>
	internal unsafe static void Release(std.ij._Bxty* self)
	{
	}

	internal unsafe static void Release(std.ir* self)
	{
	}

	/// <summary>
	/// Builds a CDeepASF in a 96-byte block through kjx.
	/// </summary>
	internal unsafe static CObject* CreateDeepASF()
	{
		CDeepASF* memory = (CDeepASF*)Module1.@new(96UL);
		bool constructed = false;
		CDeepASF* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kjx(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepAsfBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass08()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepBKF in an 80-byte block through kkp.
	/// </summary>
	internal unsafe static CObject* CreateDeepBKF()
	{
		CDeepBKF* memory = (CDeepBKF*)Module1.@new(80UL);
		bool constructed = false;
		CDeepBKF* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kkp(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepBkfBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass09()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass10()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepBPN in a 64-byte block through klr.
	/// </summary>
	internal unsafe static CObject* CreateDeepBPN()
	{
		CDeepBPN* memory = (CDeepBPN*)Module1.@new(64UL);
		bool constructed = false;
		CDeepBPN* result;
		try
		{
			if (memory != null)
			{
				result = Module1.klr(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepBpnBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepC4D in a 72-byte block through kmb.
	/// </summary>
	internal unsafe static CObject* CreateDeepC4D()
	{
		CDeepC4D* memory = (CDeepC4D*)Module1.@new(72UL);
		bool constructed = false;
		CDeepC4D* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kmb(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepC4dBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass11()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass12()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass13()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepCST in a 64-byte block through knj.
	/// </summary>
	internal unsafe static CObject* CreateDeepCST()
	{
		CDeepCST* memory = (CDeepCST*)Module1.@new(64UL);
		bool constructed = false;
		CDeepCST* result;
		try
		{
			if (memory != null)
			{
				result = Module1.knj(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepCstBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass14()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass15()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepDMF in an 88-byte block through kok.
	/// </summary>
	internal unsafe static CObject* CreateDeepDMF()
	{
		CDeepDMF* memory = (CDeepDMF*)Module1.@new(88UL);
		bool constructed = false;
		CDeepDMF* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kok(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepDmfBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Stores the 64-bit time value in the first field and returns self so calls can be chained.
	/// </summary>
	internal unsafe static ATL.CTime* InitTime(ATL.CTime* self, long time)
	{
		*(long*)self = time;
		return self;
	}

	/// <summary>
	/// Reverses the byte order of a signed 64-bit value in three swap steps: adjacent bytes, then
	/// 16-bit pairs, then 32-bit halves. For example, 0x0102030405060708 becomes
	/// 0x0807060504030201.
	/// </summary>
	internal static long SwapBytes64(long val)
	{
		// The mask 71777214294589695 is 0x00FF00FF00FF00FF. Masked bytes take val >> 8 and the
		// others take val << 8. Sign fill from the arithmetic shift reaches only the top byte,
		// which is unmasked.
		val = (((val >> 8) ^ (val << 8)) & 71777214294589695L) ^ (val << 8);
		// Repeats the same step on 16-bit units, with the mask 0x0000FFFF0000FFFF.
		val = (((val >> 16) ^ (val << 16)) & 281470681808895L) ^ (val << 16);
		// The & uint.MaxValue drops the sign bits that >> 32 copies in for a negative value.
		// Without it, the low half would be all ones.
		return ((val >> 32) & uint.MaxValue) | (val << 32);
	}

	internal unsafe static CRuntimeClass* DeepBaseClass16()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Serializes through kfg on the CDeepAbstract view of the object.
	/// </summary>
	internal unsafe static void DeepDmgSerialize(CDeepDMG* self, CArchive* ar)
	{
		Module1.kfg((CDeepAbstract*)self, ar);
	}

	/// <summary>
	/// Each Tidy overload hands the list to a helper, passing the same pointer under two different
	/// type views.
	/// </summary>
	internal unsafe static void Tidy(std.kp* list)
	{
		Module1.krv((std.lk*)list, (std.lw*)list);
	}

	internal unsafe static void Tidy(std.ks* list)
	{
		Module1.krr((std.lt*)list, (std.lu*)list);
	}

	internal unsafe static void Tidy(std.kt* list)
	{
		Module1.krp((std.lq*)list, (std.lr*)list);
	}

	internal unsafe static void Tidy(std.kq* list)
	{
		// Goes through FreeContainerProxy(std.kr*), which runs kqv and then deletes the proxy.
		Module1.FreeContainerProxy((std.kr*)list);
	}

	internal unsafe static void Tidy(std.ko* list)
	{
		Module1.kry((std.lm*)list, (std.lx*)list);
	}

	/// <summary>
	/// Builds a CDeepDOC in a 96-byte block through kpg.
	/// </summary>
	internal unsafe static CObject* CreateDeepDOC()
	{
		CDeepDOC* memory = (CDeepDOC*)Module1.@new(96UL);
		bool constructed = false;
		CDeepDOC* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kpg(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepDocBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Follows the same order as the std.dk overload, but runs kqv before the proxy is detached and
	/// deleted.
	/// </summary>
	internal unsafe static void FreeContainerProxy(std.kr* self)
	{
		Module1.kqv(self);
		std._Container_proxy* proxy = *(std._Container_proxy**)self;
		*(std._Container_proxy**)self = null;
		Module1.delete(proxy, 16UL);
	}

	internal unsafe static void Destroy(std.ku* self)
	{
		Module1.kqx(self);
	}

	/// <summary>
	/// Reads the first field as a DirectoryEntry pointer; GetEntryPointer returns exactly the same
	/// value.
	/// </summary>
	internal unsafe static DirectoryEntry* DereferenceEntry(std.kw* self)
	{
		return *(DirectoryEntry**)self;
	}

	internal unsafe static DirectoryEntry* GetEntryPointer(std.kw* self)
	{
		return *(DirectoryEntry**)self;
	}

	internal unsafe static void Tidy(std.ky* self)
	{
		Module1.krr((std.lt*)self, (std.lu*)self);
	}

	/// <summary>
	/// Returns the address 32 bytes past the start of the node the iterator holds, not a copy of
	/// the value.
	/// </summary>
	internal unsafe static std.la* GetNodeValue(std.kz* self)
	{
		return (std.la*)(*(byte**)self + 32);
	}

	/// <summary>
	/// Both NotEqual overloads compare only the first 64-bit word, which holds the node pointer.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool NotEqual(std.lb* self, std.lb* _Right)
	{
		return *(long*)self != *(long*)_Right;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool NotEqual(std.le* self, std.le* _Right)
	{
		return *(long*)self != *(long*)_Right;
	}

	/// <summary>
	/// Stores the result of kru in _Ptr and returns _Ptr so the call can be chained.
	/// </summary>
	internal unsafe static std.lh* Find(std.lg* self, std.lh* _Ptr, uint* _Keyval)
	{
		*(void**)_Ptr = Module1.kru(self, _Keyval);
		return _Ptr;
	}

	internal unsafe static std.kz* Find(std.li* self, std.kz* _Ptr, uint* _Keyval)
	{
		*(void**)_Ptr = Module1.krw(self, _Keyval);
		return _Ptr;
	}

	/// <summary>
	/// Copies the container's first 64-bit field into the iterator.
	/// </summary>
	internal unsafe static std.kz* Begin(std.li* self, std.kz* _Ptr)
	{
		*(long*)_Ptr = *(long*)self;
		return _Ptr;
	}

	/// <summary>
	/// Like the other InitIterator overloads, stores only the node pointer.
	/// </summary>
	internal unsafe static std.lb* InitIterator(std.lb* self, std.ll* _Pnode, std.lm* _Plist)
	{
		*(std.ll**)self = _Pnode;
		return self;
	}

	internal unsafe static std.lv* InitIterator(std.lv* self, std.ll* _Pnode, std.lm* _Plist)
	{
		*(std.ll**)self = _Pnode;
		return self;
	}

	internal unsafe static std.lf* InitIterator(std.lf* self, std.lj* _Pnode, std.lk* _Plist)
	{
		*(std.lj**)self = _Pnode;
		return self;
	}

	/// <summary>
	/// The three CreateHead overloads store the node returned by krz, ksa or ksb, respectively, in
	/// the first field.
	/// </summary>
	internal unsafe static void CreateHead(std.kx* self)
	{
		*(void**)self = Module1.krz((std.lr*)self);
	}

	internal unsafe static void CreateHead(std.ky* self)
	{
		*(void**)self = Module1.ksa((std.lu*)self);
	}

	internal unsafe static void CreateHead(std.lg* self)
	{
		*(void**)self = Module1.ksb((std.lw*)self);
	}

	internal unsafe static void Destroy(std.mm* self)
	{
		Module1.ksr((std.mn*)self);
	}

	/// <summary>
	/// Reads the first field as an address and calls kqx only when it is nonzero, so an empty
	/// holder is left as is.
	/// </summary>
	internal unsafe static void Destroy(std.mq* self)
	{
		ulong pointer = (ulong)(*(long*)self);
		if (pointer != 0UL)
		{
			Module1.kqx(pointer);
		}
	}

	/// <summary>
	/// Hands out 16-byte blocks typed as container proxies, the same size that FreeContainerProxy
	/// passes to delete.
	/// </summary>
	internal unsafe static std._Container_proxy* Allocate(std.dy* self, ulong _Count)
	{
		if (_Count > 1152921504606846975UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 16UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std._Container_proxy*)block;
	}

	internal unsafe static std.mj* Allocate(std.lr* self, ulong _Count)
	{
		if (_Count > 384307168202282325UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 48UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.mj*)block;
	}

	internal unsafe static std.mh* Allocate(std.lu* self, ulong _Count)
	{
		if (_Count > 576460752303423487UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 32UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.mh*)block;
	}

	/// <summary>
	/// Handles 4-byte uint elements with the same cap and thresholds as the std.dn overload.
	/// </summary>
	internal unsafe static uint* Allocate(std.lo* self, ulong _Count)
	{
		if (_Count > 4611686018427387903UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 4UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (uint*)block;
	}

	/// <summary>
	/// Handles 40-byte elements with the same cap and thresholds as the std.gr overload.
	/// </summary>
	internal unsafe static std.lj* Allocate(std.lw* self, ulong _Count)
	{
		if (_Count > 461168601842738790UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 40UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.lj*)block;
	}

	/// <summary>
	/// Handles 48-byte elements with the same cap and thresholds as the std.lr overload.
	/// </summary>
	internal unsafe static std.ll* Allocate(std.lx* self, ulong _Count)
	{
		if (_Count > 384307168202282325UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 48UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.ll*)block;
	}

	/// <summary>
	/// Shares ksr with the std.mm overload through the same std.mn view.
	/// </summary>
	internal unsafe static void Destroy(std.mt* self)
	{
		Module1.ksr((std.mn*)self);
	}

	internal unsafe static void Destroy(std.mu* self)
	{
		Module1.kss((std.mp*)self);
	}

	/// <summary>
	/// Handles 8-byte pointer slots with the same limits as the std.ds overload.
	/// </summary>
	internal unsafe static uint** Allocate(std.ma* self, ulong _Count)
	{
		if (_Count > 2305843009213693951UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 8UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (uint**)block;
	}

	/// <summary>
	/// Hands out 32-byte elements typed as std.ia, with the same limits as the std.lu overload.
	/// </summary>
	internal unsafe static std.ia* Allocate(std.kv* self, ulong _Count)
	{
		if (_Count > 576460752303423487UL)
		{
			Module1.kch();
		}
		ulong byteCount = _Count * 32UL;
		void* block;
		if (byteCount >= 4096UL)
		{
			block = Module1.kci(byteCount);
		}
		else if (byteCount != 0UL)
		{
			block = Module1.@new(byteCount);
		}
		else
		{
			block = null;
		}
		return (std.ia*)block;
	}

	/// <summary>
	/// The std.nh and std.nl overloads both forward to kub through the std.ni view.
	/// </summary>
	internal unsafe static void Destroy(std.nh* self)
	{
		Module1.kub((std.ni*)self);
	}

	internal unsafe static void Destroy(std.nl* self)
	{
		Module1.kub((std.ni*)self);
	}

	internal unsafe static void Destroy(std.nm* self)
	{
		Module1.kuc((std.nk*)self);
	}

	/// <summary>
	/// Stores only the element pointer; the container argument is not kept.
	/// </summary>
	internal unsafe static std.kh* InitIterator(std.kh* self, std.ia* _Parg, std._Container_base0* _Pvector)
	{
		*(std.ia**)self = _Parg;
		return self;
	}

	/// <summary>
	/// Returns 0 for a null string; otherwise strnlen stops at _MaxCount, so the result never
	/// exceeds it.
	/// </summary>
	internal unsafe static ulong AnsiLength(sbyte* _String, ulong _MaxCount)
	{
		long result;
		if (_String == null)
		{
			result = 0L;
		}
		else
		{
			result = (long)Module1.strnlen(_String, _MaxCount);
		}
		return (ulong)result;
	}

	/// <summary>
	/// Works like AnsiLength, but counts 2-byte units with wcsnlen.
	/// </summary>
	internal unsafe static ulong WideLength(char* _Source, ulong _MaxCount)
	{
		long result;
		if (_Source == null)
		{
			result = 0L;
		}
		else
		{
			result = (long)Module1.wcsnlen(_Source, _MaxCount);
		}
		return (ulong)result;
	}

	internal unsafe static CRuntimeClass* DeepBaseClass17()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass18()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass19()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepDV in a 72-byte block through kvy.
	/// </summary>
	internal unsafe static CObject* CreateDeepDV()
	{
		CDeepDV* memory = (CDeepDV*)Module1.@new(72UL);
		bool constructed = false;
		CDeepDV* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kvy(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepDvBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass20()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass21()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass22()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass23()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass24()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass25()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass26()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepFH in an 80-byte block through kza.
	/// </summary>
	internal unsafe static CObject* CreateDeepFH()
	{
		CDeepFH* memory = (CDeepFH*)Module1.@new(80UL);
		bool constructed = false;
		CDeepFH* result;
		try
		{
			if (memory != null)
			{
				result = Module1.kza(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepFhBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass27()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass28()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepFLV in an 80-byte block through lab.
	/// </summary>
	internal unsafe static CObject* CreateDeepFLV()
	{
		CDeepFLV* memory = (CDeepFLV*)Module1.@new(80UL);
		bool constructed = false;
		CDeepFLV* result;
		try
		{
			if (memory != null)
			{
				result = Module1.lab(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepFlvBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass29()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepFP7 in a 72-byte block through lav.
	/// </summary>
	internal unsafe static CObject* CreateDeepFP7()
	{
		CDeepFP7* memory = (CDeepFP7*)Module1.@new(72UL);
		bool constructed = false;
		CDeepFP7* result;
		try
		{
			if (memory != null)
			{
				result = Module1.lav(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepFp7BaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepGIF in a 64-byte block through lbf.
	/// </summary>
	internal unsafe static CObject* CreateDeepGIF()
	{
		CDeepGIF* memory = (CDeepGIF*)Module1.@new(64UL);
		bool constructed = false;
		CDeepGIF* result;
		try
		{
			if (memory != null)
			{
				result = Module1.lbf(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepGifBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass30()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass31()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass32()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass33()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass34()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepIND in a 64-byte block through ldg.
	/// </summary>
	internal unsafe static CObject* CreateDeepIND()
	{
		CDeepIND* memory = (CDeepIND*)Module1.@new(64UL);
		bool constructed = false;
		CDeepIND* result;
		try
		{
			if (memory != null)
			{
				result = Module1.ldg(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepIndBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Tears the object down through kfa on its CDeepAbstract view.
	/// </summary>
	internal unsafe static void DestroyDeepIso(CDeepISO* self)
	{
		Module1.kfa((CDeepAbstract*)self);
	}

	internal unsafe static CRuntimeClass* DeepBaseClass35()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass36()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass37()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// The unsigned twin of SwapBytes64(long); it needs no final mask because &gt;&gt; on a ulong
	/// shifts in zeros.
	/// </summary>
	internal static ulong SwapBytes64(ulong val)
	{
		val = (((val >> 8) ^ (val << 8)) & 71777214294589695UL) ^ (val << 8);
		val = (((val >> 16) ^ (val << 16)) & 281470681808895UL) ^ (val << 16);
		return (val >> 32) | (val << 32);
	}

	/// <summary>
	/// Builds a CDeepJPG in a 256-byte block through les, the largest block of the CreateDeep
	/// factories.
	/// </summary>
	internal unsafe static CObject* CreateDeepJPG()
	{
		CDeepJPG* memory = (CDeepJPG*)Module1.@new(256UL);
		bool constructed = false;
		CDeepJPG* result;
		try
		{
			if (memory != null)
			{
				result = Module1.les(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepJpgBaseClass()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Releases the string held in the first field with SysFreeString; the field is not cleared.
	/// </summary>
	internal unsafe static void FreeBstr(ATL.CComBSTR* self)
	{
		Module1.SysFreeString(*(char**)self);
	}

	/// <summary>
	/// Builds a CDeepKDBX in a 72-byte block through lfp.
	/// </summary>
	internal unsafe static CObject* CreateDeepKDBX()
	{
		CDeepKDBX* memory = (CDeepKDBX*)Module1.@new(72UL);
		bool constructed = false;
		CDeepKDBX* result;
		try
		{
			if (memory != null)
			{
				result = Module1.lfp(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepKdbxBaseClass()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass38()
	{
		return Module1.kfd();
	}

	internal unsafe static CRuntimeClass* DeepBaseClass39()
	{
		return Module1.kfd();
	}

	/// <summary>
	/// Builds a CDeepM2TS in a 72-byte block through lgq.
	/// </summary>
	internal unsafe static CObject* CreateDeepM2TS()
	{
		CDeepM2TS* memory = (CDeepM2TS*)Module1.@new(72UL);
		bool constructed = false;
		CDeepM2TS* result;
		try
		{
			if (memory != null)
			{
				result = Module1.lgq(memory, null, 0UL);
				constructed = true;
			}
			else
			{
				result = null;
				constructed = true;
			}
		}
		finally
		{
			if (!constructed)
			{
				Module1.___CxxCallUnwindDelDtor(&Module1.DeleteObject, memory);
			}
		}
		return (CObject*)result;
	}

	internal unsafe static CRuntimeClass* DeepM2tsBaseClass()
	{
		return Module1.kfd();
	}
}
