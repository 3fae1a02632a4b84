using Claunia.PropertyList;
using System;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepC4D : DeepAbstract
	{
		/// <summary>
		/// Raw pointer; neither saved nor freed by this class.
		/// </summary>
		private unsafe byte* fLocation;
		private bool foundEndBlock;
		public DeepC4D(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
			try
			{
				foundEndBlock = false;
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
		/// Only foundEndBlock is saved; fLocation is not, since a pointer cannot survive a restore.
		/// </summary>
		public override NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSDictionary nSDictionary2 = nSDictionary;
			NSObject nSObject = NSObject.Wrap(foundEndBlock);
			nSDictionary2["foundEndBlock"] = nSObject;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject nSObject = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				nSObject = null;
				if (dic.TryGetValue("foundEndBlock", out nSObject))
				{
					foundEndBlock = ((NSNumber)nSObject).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
