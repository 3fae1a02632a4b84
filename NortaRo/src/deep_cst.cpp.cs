/*
 * Keeps four search flags for a DeepAbstract subclass, all false after construction. It writes and
 * reads each one in a property-list dictionary under its field name, after the base class's
 * entries.
 */
using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepCST : DeepAbstract
	{
		public bool searchCST;
		public bool searchCXT;
		public bool searchDIR;
		public bool searchDXR;
		public DeepCST(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// Until constructed is set, a throw leaves the finally block to dispose the base.
			bool constructed = false;
			try
			{
				searchCST = false;
				searchCXT = false;
				searchDIR = false;
				searchDXR = false;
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
			dict["searchCST"] = NSObject.Wrap(searchCST);
			dict["searchCXT"] = NSObject.Wrap(searchCXT);
			dict["searchDIR"] = NSObject.Wrap(searchDIR);
			dict["searchDXR"] = NSObject.Wrap(searchDXR);
			GC.KeepAlive(this);
			return dict;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject value = null;
			base.initWithDictionary(dic);
			// A null dictionary still goes to the base but leaves these flags untouched; so does a
			// missing key.
			if (dic != null)
			{
				value = null;
				if (dic.TryGetValue("searchCST", out value))
				{
					searchCST = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchCXT", out value))
				{
					searchCXT = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchDIR", out value))
				{
					searchDIR = ((NSNumber)value).ToBool();
				}
				if (dic.TryGetValue("searchDXR", out value))
				{
					searchDXR = ((NSNumber)value).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
