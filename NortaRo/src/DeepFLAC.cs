/*
 * Adds the m_nextchunk integer to the base class's dictionary encoding and restores it under the
 * same key. All other state is left to the base class.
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
	internal partial class DeepFLAC  : DeepAbstract
	{
		private int m_nextchunk;
        public DeepFLAC(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}

		public override NSDictionary encodeToDictionary()
		{
			NSDictionary nSDictionary = base.encodeToDictionary();
			NSNumber nSNumber = NSObject.Wrap(m_nextchunk);
			nSDictionary["m_nextchunk"] = nSNumber;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			base.initWithDictionary(dic);
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("m_nextchunk", out item))
				{
					// The value is stored from an int, read back through ToLong and narrowed, so
					// it round-trips. A missing key keeps the current value.
					m_nextchunk = (int)((NSNumber)item).ToLong();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
