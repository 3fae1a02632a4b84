/*
 * Holds four search flags and four detected-type flags for a DeepAbstract subclass and clears them
 * all on construction. It saves and restores each one under its own field name in a property-list
 * dictionary, after the base class's keys.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepBPN : DeepAbstract
	{
		public bool searchPLN;
		public bool searchPLA;
		public bool searchBPN;
		public bool searchTPL;
		public bool isPLN;
		public bool isPLA;
		public bool isBPN;
		public bool isTPL;
		public DeepBPN(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If an assignment below threw, constructed stays false and the finally block disposes
			// the base, so a half-built object does not keep base resources.
			bool constructed = false;
			try
			{
				searchPLN = false;
				searchPLA = false;
				searchBPN = false;
				searchTPL = false;
				isPLN = false;
				isPLA = false;
				isBPN = false;
				isTPL = false;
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
			dict["searchPLN"] = NSObject.Wrap(searchPLN);
			dict["searchPLA"] = NSObject.Wrap(searchPLA);
			dict["searchBPN"] = NSObject.Wrap(searchBPN);
			dict["searchTPL"] = NSObject.Wrap(searchTPL);
			dict["isPLN"] = NSObject.Wrap(isPLN);
			dict["isPLA"] = NSObject.Wrap(isPLA);
			dict["isBPN"] = NSObject.Wrap(isBPN);
			dict["isTPL"] = NSObject.Wrap(isTPL);
			// Keeps this object reachable until every field has been read.
			GC.KeepAlive(this);
			return dict;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject value = null;
			// The base loads its keys first. A key absent here leaves its flag unchanged, and a
			// value that is not an NSNumber makes the cast throw.
			base.initWithDictionary(dic);
			if (dic != null)
			{
				value = null;
				if (dic.TryGetValue("searchPLN", out value))
				{
					searchPLN = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchPLA", out value))
				{
					searchPLA = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchBPN", out value))
				{
					searchBPN = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchTPL", out value))
				{
					searchTPL = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isPLN", out value))
				{
					isPLN = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isPLA", out value))
				{
					isPLA = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isBPN", out value))
				{
					isBPN = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("isTPL", out value))
				{
					isTPL = ((NSNumber)value).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
