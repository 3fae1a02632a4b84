/*
 * Adds the m_nextchunk counter and the procceedXtra flag to the base class's dictionary encoding
 * and restores them under the same keys. The constructor starts them at 0 and false.
 */
using System;
using Claunia.PropertyList;
using NortaRo.API;
using directory = NortaRo.API.directory;
using static NortaRo.Strings;
using static NortaRo.Labeling;
using static Module1;
using static NortaRo.DC;
using static NortaRo.MyPaths;
using static NortaRo.Settings;
using static NortaRo.Miscellaneous;
using static NortaRo.DDUtils;
using static NortaRo.API.Recover;
using static NortaRo.DiskExplorer;
using static NortaRo.P2Tools;
using static NortaRo.Object1;

namespace NortaRo
{
	internal partial class DeepGIF : DeepAbstract
	{
		public int m_nextchunk;

		public bool procceedXtra;

        public DeepGIF(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If a reset throws before flag is set, the base part is disposed in the finally
			// block.
			bool flag = false;
			try
			{
				m_nextchunk = 0;
				procceedXtra = false;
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
			NSNumber nSNumber = NSObject.Wrap(procceedXtra);
			nSDictionary["procceedXtra"] = nSNumber;
			nSNumber = NSObject.Wrap(m_nextchunk);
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
				if (dic.TryGetValue("procceedXtra", out item))
				{
					procceedXtra = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("m_nextchunk", out item))
				{
					// The value is read as a long and narrowed to int. Any value saved from the
					// int field round-trips.
					long @long = ((NSNumber)item).ToLong();
					m_nextchunk = (int)@long;
				}
			}
			GC.KeepAlive(this);
		}
	}
}
