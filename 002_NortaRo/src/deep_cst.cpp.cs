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
		/// <summary>
		/// All four search flags start false; a caller must enable the formats to look for.
		/// </summary>
		public DeepCST(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
			try
			{
				searchCST = false;
				searchCXT = false;
				searchDIR = false;
				searchDXR = false;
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

		public override NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			NSObject nSObject = NSObject.Wrap(searchCST);
			nSDictionary2["searchCST"] = nSObject;
			NSDictionary nSDictionary3 = nSDictionary;
			NSObject nSObject2 = NSObject.Wrap(searchCXT);
			nSDictionary3["searchCXT"] = nSObject2;
			NSDictionary nSDictionary4 = nSDictionary;
			NSObject nSObject3 = NSObject.Wrap(searchDIR);
			nSDictionary4["searchDIR"] = nSObject3;
			NSDictionary nSDictionary5 = nSDictionary;
			NSObject nSObject4 = NSObject.Wrap(searchDXR);
			nSDictionary5["searchDXR"] = nSObject4;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		/// <summary>
		/// A missing key keeps the current value; keys match the field names used in
		/// encodeToDictionary.
		/// </summary>
		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject nSObject = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				nSObject = null;
				if (dic.TryGetValue("searchCST", out nSObject))
				{
					searchCST = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchCXT", out nSObject))
				{
					searchCXT = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchDIR", out nSObject))
				{
					searchDIR = ((NSNumber)nSObject).ToBool();
				}
				if (dic.TryGetValue("searchDXR", out nSObject))
				{
					searchDXR = ((NSNumber)nSObject).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
