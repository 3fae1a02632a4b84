using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using std;

namespace NortaRo;

/// <summary>
/// Only the three search/type flags are persisted; the parse state for objects, xref and encryption
/// starts again after a restore.
/// </summary>
internal partial class DeepPDF : DeepAbstract
{
	public bool isAI;

	public bool searchPDF;

	public bool searchAI;

	private unsafe byte* fLocation;

	private string pdfVer;

	private bool isLinearized;

	private bool rootObjLoaded;

	private uint rootObjId;

	private ulong rootObjOffset;

	private int rootObjCompressedIdx;

	private uint infoObjId;

	private uint infoObjGen;

	private string infoString;

	private ulong infoObjOffset;

	private uint infoObjStmId;

	private int infoObjCompressedIdx;

	private uint idObjId;

	private ulong idObjOffset;

	private uint metaObjId;

	private uint metaObjGen;

	private ulong metaObjOffset;

	private uint metaObjStmId;

	private int metaObjCompressedIdx;

	private uint encryptObjId;

	private ulong encryptObjOffset;

	private unsafe CCryptInfo* cryptInfo;

	private unsafe zu* fileID;

	private unsafe te* infoMetaData;

	private unsafe zv* xrefTableOffsets;

	private unsafe void finalizePdfScanner()
	{
		finalizePDF();
	}

	/// <summary>
	/// Each native object has its own cleanup call, then is freed with its own size and nulled, so
	/// finalizing twice is harmless.
	/// </summary>
	private unsafe void finalizePDF()
	{
		zu* ptr = fileID;
		if (ptr != null)
		{
			zu* ptr2 = ptr;
			Module1.mxc(ptr2);
			Module1.delete(ptr2, 24uL);
			fileID = null;
		}
		te* ptr3 = infoMetaData;
		if (ptr3 != null)
		{
			te* ptr4 = ptr3;
			// The same pointer is passed as both argument types.
			Module1.mer((th*)ptr4, (ti*)ptr4);
			Module1.delete(ptr4, 16uL);
			infoMetaData = null;
		}
		zv* ptr5 = xrefTableOffsets;
		if (ptr5 != null)
		{
			zv* ptr6 = ptr5;
			Module1.mxa(ptr6);
			Module1.delete(ptr6, 24uL);
			xrefTableOffsets = null;
		}
		CCryptInfo* ptr7 = cryptInfo;
		if (ptr7 != null)
		{
			CCryptInfo* ptr8 = ptr7;
			Module1.msf(ptr8);
			Module1.delete(ptr8, 416uL);
			cryptInfo = null;
		}
	}

	/// <summary>
	/// Reads only the keys that encodeToDictionary writes; absent keys leave the current value.
	/// </summary>
	public override void initWithDictionary(NSDictionary dic)
	{
		NSObject nSObject = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			nSObject = null;
			if (dic.TryGetValue("isAI", out nSObject))
			{
				isAI = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("searchAI", out nSObject))
			{
				searchAI = ((NSNumber)nSObject).ToBool();
			}
			if (dic.TryGetValue("searchPDF", out nSObject))
			{
				searchPDF = ((NSNumber)nSObject).ToBool();
			}
		}
		GC.KeepAlive(this);
	}

	public override NSDictionary encodeToDictionary()
	{
		NSDictionary nSDictionary = base.encodeToDictionary();
		NSNumber nSNumber = NSObject.Wrap(isAI);
		nSDictionary["isAI"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(searchAI);
		nSDictionary["searchAI"] = nSNumber2;
		NSNumber nSNumber3 = NSObject.Wrap(searchPDF);
		nSDictionary["searchPDF"] = nSNumber3;
		NSDictionary result = nSDictionary;
		GC.KeepAlive(this);
		return result;
	}

	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizePDF();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				finalizePDF();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
