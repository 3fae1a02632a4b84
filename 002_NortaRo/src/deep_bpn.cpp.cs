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
		/// <summary>
		/// If initialization throws before the flag is set, the base object is disposed so its
		/// resources are not leaked.
		/// </summary>
		public DeepBPN(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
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
				flag = true;
			}
			finally
			{
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Writes all eight flags under their field names; initWithDictionary reads back the same
		/// keys.
		/// </summary>
		public override NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			NSObject nSObject = NSObject.Wrap(searchPLN);
			nSDictionary2["searchPLN"] = nSObject;
			NSDictionary nSDictionary3 = nSDictionary;
			NSObject nSObject2 = NSObject.Wrap(searchPLA);
			nSDictionary3["searchPLA"] = nSObject2;
			NSDictionary nSDictionary4 = nSDictionary;
			NSObject nSObject3 = NSObject.Wrap(searchBPN);
			nSDictionary4["searchBPN"] = nSObject3;
			NSDictionary nSDictionary5 = nSDictionary;
			NSObject nSObject4 = NSObject.Wrap(searchTPL);
			nSDictionary5["searchTPL"] = nSObject4;
			NSDictionary nSDictionary6 = nSDictionary;
			NSObject nSObject5 = NSObject.Wrap(isPLN);
			nSDictionary6["isPLN"] = nSObject5;
			NSDictionary nSDictionary7 = nSDictionary;
			NSObject nSObject6 = NSObject.Wrap(isPLA);
			nSDictionary7["isPLA"] = nSObject6;
			NSDictionary nSDictionary8 = nSDictionary;
			NSObject nSObject7 = NSObject.Wrap(isBPN);
			nSDictionary8["isBPN"] = nSObject7;
			NSDictionary nSDictionary9 = nSDictionary;
			NSObject nSObject8 = NSObject.Wrap(isTPL);
			nSDictionary9["isTPL"] = nSObject8;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		/// <summary>
		/// Each flag is set only when its key exists, so an older dictionary keeps the defaults set
		/// by the constructor.
		/// </summary>
		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject nSObject = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				nSObject = null;
				if (dic.TryGetValue("searchPLN", out nSObject))
				{
					searchPLN = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchPLA", out nSObject))
				{
					searchPLA = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchBPN", out nSObject))
				{
					searchBPN = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchTPL", out nSObject))
				{
					searchTPL = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isPLN", out nSObject))
				{
					isPLN = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isPLA", out nSObject))
				{
					isPLA = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isBPN", out nSObject))
				{
					isBPN = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("isTPL", out nSObject))
				{
					isTPL = ((NSNumber)nSObject).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
