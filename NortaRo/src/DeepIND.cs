/*
 * Keeps three search switches and three variant flags for one scan type and resets all six to
 * false on construction. It saves them into the base class's property-list dictionary and restores
 * them from it, under keys equal to their field names.
 */
using System;
using Claunia.PropertyList;

namespace NortaRo
{
	internal partial class DeepIND : DeepAbstract
	{
		public bool searchINDB;

        public bool searchINDD;

        public bool searchINDL;

        public bool isINDB;

        public bool isINDD;

		public bool isINDL;

        public DeepIND(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If a reset throws before flag turns true, the finally block disposes the base part
			// before the exception leaves the constructor.
			bool flag = false;
			try
			{
				searchINDB = false;
				searchINDD = false;
				searchINDL = false;
				isINDB = false;
				isINDD = false;
				isINDL = false;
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
			// Base entries are written first. These six keys are then added and overwrite any base
			// entry with the same name.
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSNumber nSNumber = NSObject.Wrap(searchINDB);
			nSDictionary["searchINDB"] = nSNumber;
			nSNumber = NSObject.Wrap(searchINDD);
			nSDictionary["searchINDD"] = nSNumber;
			nSNumber = NSObject.Wrap(searchINDL);
			nSDictionary["searchINDL"] = nSNumber;
			nSNumber = NSObject.Wrap(isINDB);
			nSDictionary["isINDB"] = nSNumber;
			nSNumber = NSObject.Wrap(isINDD);
			nSDictionary["isINDD"] = nSNumber;
			nSNumber = NSObject.Wrap(isINDL);
			nSDictionary["isINDL"] = nSNumber;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			base.initWithDictionary(dic);
			// Each key is optional: a missing one keeps the field's current value. After the base
			// call, a null dictionary changes nothing here.
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("searchINDB", out item))
				{
					searchINDB = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchINDD", out item))
				{
					searchINDD = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchINDL", out item))
				{
					searchINDL = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isINDB", out item))
				{
					isINDB = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isINDD", out item))
				{
					isINDD = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isINDL", out item))
				{
					isINDL = ((NSNumber)item).ToBool();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
