/*
 * Holds three flags that choose whether a deep scan looks for PFX, P8 or CER items. It also stores
 * and loads them as boolean entries keyed by field name.
 */
using System;
using Claunia.PropertyList;
using NortaRo;

internal partial class DeepPFX : DeepAbstract
{
	public bool searchPFX;
	public bool searchP8;
	public bool searchCER;
	public DeepPFX(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		// If setting a flag throws, the finally block disposes the base object.
		bool mustDispose = false;
		try
		{
            searchPFX = false;
            searchP8 = false;
            searchCER = false;
			mustDispose = true;
		}
		finally
		{
			if (!mustDispose)
			{
				base.Dispose(true);
			}
		}
	}
	public override NSDictionary encodeToDictionary()
	{
	NSDictionary ret = base.encodeToDictionary();
	ret["searchPFX"] = NSNumber.Wrap(searchPFX);

	ret["searchP8"] = NSNumber.Wrap(searchP8);

	ret["searchCER"] = NSNumber.Wrap(searchCER);
	
	GC.KeepAlive(this);
        return ret;
	}
	/// <summary>
	/// A missing key leaves that flag unchanged, and each value found must be an NSNumber or the
	/// cast throws.
	/// </summary>
	public override void initWithDictionary(NSDictionary dic)
	{
	NSObject obj = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			obj = null;
			if (dic.TryGetValue("searchPFX", out obj))
			{
				searchPFX = ((NSNumber)obj).ToBool();
			}
			if (dic.TryGetValue("searchP8", out obj))
			{
				searchP8 = ((NSNumber)obj).ToBool();
			}
			if (dic.TryGetValue("searchCER", out obj))
			{
				searchCER = ((NSNumber)obj).ToBool();
			}
		}
		GC.KeepAlive(this);
	}
};
