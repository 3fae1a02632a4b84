/*
 * Keeps search and match flags, parsing state (object ids, offsets and strings) and four native
 * objects for one scanner entry. Only isAI, searchAI and searchPDF go through the plist. Dispose
 * tears the native objects down through finalizePDF.
 */
using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using std;

namespace NortaRo;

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
	/// Each native pointer that is set goes first to its own Module1 cleanup call and then to
	/// Module1.delete, and is then nulled. A repeated call therefore skips it, which keeps
	/// finalizePdfScanner and Dispose from releasing anything twice.
	/// </summary>
	private unsafe void finalizePDF()
	{
		zu* id = fileID;
		if (id != null)
		{
			Module1.mxc(id);
			Module1.delete(id, 24uL);
			fileID = null;
		}
		te* metaData = infoMetaData;
		if (metaData != null)
		{
			Module1.mer((th*)metaData, (ti*)metaData);
			Module1.delete(metaData, 16uL);
			infoMetaData = null;
		}
		zv* xrefOffsets = xrefTableOffsets;
		if (xrefOffsets != null)
		{
			Module1.mxa(xrefOffsets);
			Module1.delete(xrefOffsets, 24uL);
			xrefTableOffsets = null;
		}
		CCryptInfo* crypt = cryptInfo;
		if (crypt != null)
		{
			Module1.msf(crypt);
			Module1.delete(crypt, 416uL);
			cryptInfo = null;
		}
	}

	/// <summary>
	/// A null dictionary skips all three flags, and a missing key leaves its flag unchanged.
	/// </summary>
	public override void initWithDictionary(NSDictionary dic)
	{
		NSObject value = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			value = null;
			if (dic.TryGetValue("isAI", out value))
			{
				isAI = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("searchAI", out value))
			{
				searchAI = ((NSNumber)value).ToBool();
			}
			if (dic.TryGetValue("searchPDF", out value))
			{
				searchPDF = ((NSNumber)value).ToBool();
			}
		}
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Writes only the three flags beyond the base keys, under the same names that
	/// initWithDictionary reads back.
	/// </summary>
	public override NSDictionary encodeToDictionary()
	{
		NSDictionary dict = base.encodeToDictionary();
		dict["isAI"] = NSObject.Wrap(isAI);
		dict["searchAI"] = NSObject.Wrap(searchAI);
		dict["searchPDF"] = NSObject.Wrap(searchPDF);
		GC.KeepAlive(this);
		return dict;
	}

	/// <summary>
	/// Releases the native objects before the base is disposed with the same flag. The finally
	/// still reaches the base if a release throws.
	/// </summary>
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
