using Claunia.PropertyList;

namespace NortaRo;

/// <summary>
/// Persists the image resolution so a resumed scan keeps it.
/// </summary>
internal partial class DeepPCX : DeepAbstract
{
	private uint xres;

	private uint yres;

	public DeepPCX(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}

	public override NSDictionary encodeToDictionary()
	{
		NSDictionary nSDictionary = base.encodeToDictionary();
		// Widened to long so the plist number round-trips through ToLong in initWithDictionary.
		NSNumber nSNumber = NSObject.Wrap(xres);
		nSDictionary["xres"] = nSNumber;
		NSNumber nSNumber2 = NSObject.Wrap(yres);
		nSDictionary["yres"] = nSNumber2;
		NSDictionary result = nSDictionary;
		global::System.GC.KeepAlive(this);
		return result;
	}

	public override void initWithDictionary(NSDictionary dic)
	{
		NSObject nSObject = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			nSObject = null;
			if (dic.TryGetValue("xres", out nSObject))
			{
				// Narrowed back to uint; values above uint range would wrap.
				xres = (uint)((NSNumber)nSObject).ToLong();
			}
			if (dic.TryGetValue("yres", out nSObject))
			{
				yres = (uint)((NSNumber)nSObject).ToLong();
			}
		}
		global::System.GC.KeepAlive(this);
	}
}
