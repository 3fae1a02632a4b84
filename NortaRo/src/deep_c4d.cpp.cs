/*
 * Keeps a foundEndBlock flag, false at construction, and saves and restores it in a property-list
 * dictionary alongside the base class's keys; fLocation is neither set nor saved here.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepC4D : DeepAbstract
	{
		private unsafe byte* fLocation;
		private bool foundEndBlock;
		public DeepC4D(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// Should the body throw, the finally block disposes the base so the partly built
			// object releases what DeepAbstract holds.
			bool constructed = false;
			try
			{
				foundEndBlock = false;
				constructed = true;
			}
			finally
			{
				if (!constructed)
				{
					base.Dispose(true);
				}
			}
		}

		public override NSDictionary encodeToDictionary()
		{
			NSDictionary dict = base.encodeToDictionary();
			dict["foundEndBlock"] = NSObject.Wrap(foundEndBlock);
			GC.KeepAlive(this);
			return dict;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject value = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				value = null;
				if (dic.TryGetValue("foundEndBlock", out value))
				{
					foundEndBlock = ((NSNumber)value).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
