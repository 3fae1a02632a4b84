/*
 * Stores two unsigned dimensions and carries them through plist save and restore, on top of the
 * base entry's keys.
 */
using Claunia.PropertyList;

namespace NortaRo;

internal partial class DeepPCX : DeepAbstract
{
	private uint xres;

	private uint yres;

	public DeepPCX(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}

	/// <summary>
	/// Both values are always written, even when they are zero.
	/// </summary>
	public override NSDictionary encodeToDictionary()
	{
		NSDictionary dict = base.encodeToDictionary();
		NSNumber xresNumber = NSObject.Wrap(xres);
		dict["xres"] = xresNumber;
		NSNumber yresNumber = NSObject.Wrap(yres);
		dict["yres"] = yresNumber;
		NSDictionary result = dict;
		global::System.GC.KeepAlive(this);
		return result;
	}

	/// <summary>
	/// A missing key leaves its field unchanged, and a stored value is read as a long and cut to 32
	/// bits.
	/// </summary>
	public override void initWithDictionary(NSDictionary dic)
	{
		NSObject value = null;
		base.initWithDictionary(dic);
		if (dic != null)
		{
			value = null;
			if (dic.TryGetValue("xres", out value))
			{
				xres = (uint)((NSNumber)value).ToLong();
			}
			if (dic.TryGetValue("yres", out value))
			{
				yres = (uint)((NSNumber)value).ToLong();
			}
		}
		global::System.GC.KeepAlive(this);
	}
}
