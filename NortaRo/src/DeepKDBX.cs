/*
 * Holds two search switches and two variant flags for one scan type and clears them on
 * construction. It adds them to the base class's dictionary and restores them from it, under keys
 * equal to their field names.
 */
using System;
using NortaRo.API;
using Claunia.PropertyList;
using static Module1;
using static NortaRo.API.Recover;
using static NortaRo.DiskExplorer;
using static NortaRo.Strings;
using static NortaRo.Settings;
using static NortaRo.DDUtils;
using static NortaRo.Labeling;

namespace NortaRo
{
	internal unsafe partial class DeepKDBX : DeepAbstract
	{
		public bool searchKDBX;

        public bool searchKDB;

        public bool isKDBX;

        public bool isKDB;

		/// <summary>
		/// This private raw pointer is not included in the dictionary, so it does not survive an
		/// encode and restore.
		/// </summary>
		private byte* fLocation;

        public DeepKDBX(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If a reset throws before flag is set, the base part is disposed before the exception
			// leaves the constructor.
			bool flag = false;
			try
			{
				searchKDBX = false;
				searchKDB = false;
				isKDBX = false;
				isKDB = false;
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
			NSNumber nSNumber = NSObject.Wrap(searchKDB);
			nSDictionary["searchKDB"] = nSNumber;
			nSNumber = NSObject.Wrap(searchKDBX);
			nSDictionary["searchKDBX"] = nSNumber;
			nSNumber = NSObject.Wrap(isKDB);
			nSDictionary["isKDB"] = nSNumber;
			nSNumber = NSObject.Wrap(isKDBX);
			nSDictionary["isKDBX"] = nSNumber;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			base.initWithDictionary(dic);
			// Only keys present in the dictionary change fields. A value that is not an NSNumber
			// makes its cast throw.
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("searchKDB", out item))
				{
					searchKDB = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchKDBX", out item))
				{
					searchKDBX = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isKDB", out item))
				{
					isKDB = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isKDBX", out item))
				{
					isKDBX = ((NSNumber)item).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
