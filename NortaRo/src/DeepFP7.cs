/*
 * Saves four fields on top of the base class's dictionary encoding and restores them: the isFMP12
 * flag, the searchFP7 and searchFMP12 switches and the m_nextchunk counter. Keys match field
 * names, and restore reads only the keys that are present.
 */
using System;
using NortaRo.API;
using directory = NortaRo.API.directory;
using Claunia.PropertyList;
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
	internal partial class DeepFP7 : DeepAbstract
	{
		/// <summary>
		/// This field is private, so only this class's own members, such as initWithDictionary, can
		/// set it.
		/// </summary>
		private bool isFMP12;

		public bool searchFP7;

		public bool searchFMP12;

        private int m_nextchunk;

        public DeepFP7(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If resetting m_nextchunk throws, the finally block disposes the base part before the
			// exception leaves.
			bool flag = false;
			try
			{
				m_nextchunk = 0;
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
			NSNumber nSNumber = NSObject.Wrap(isFMP12);
			nSDictionary["isFMP12"] = nSNumber;
			nSNumber = NSObject.Wrap(searchFP7);
			nSDictionary["searchFP7"] = nSNumber;
			nSNumber = NSObject.Wrap(searchFMP12);
			nSDictionary["searchFMP12"] = nSNumber;
			nSNumber = NSObject.Wrap(m_nextchunk);
			nSDictionary["m_nextchunk"] = nSNumber;
			GC.KeepAlive(this);
			return nSDictionary;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			// The base state is restored first, and then each present key overwrites its field. A
			// value that is not an NSNumber makes the cast throw.
			base.initWithDictionary(dic);
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("isFMP12", out item))
				{
					isFMP12 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchFP7", out item))
				{
					searchFP7 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchFMP12", out item))
				{
					searchFMP12 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("m_nextchunk", out item))
				{
					m_nextchunk = (int)((NSNumber)item).ToLong();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
