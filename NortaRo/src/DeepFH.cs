/*
 * Holds the state of one scan candidate: four search switches, four variant flags and a minimum
 * size. It saves these to a property-list dictionary and restores them from one.
 * encodeToDictionary and initWithDictionary each handle the base class first. They then use these
 * nine fields under keys equal to their field names, so both methods must change together to keep
 * saved scans restorable.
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
	internal partial class DeepFH : DeepAbstract
	{
		/// <summary>
		/// These eight booleans are saved and restored by field name, and the constructor resets
		/// all of them to false.
		/// </summary>
		public bool searchFH3;

        public bool searchFH8;

        public bool searchFH10;

        public bool searchFH11;

        public bool isFH3;

        public bool isFH8;

        public bool isFH10;

        public bool isFH11;

        public uint minSize;

        /// <summary>
        /// This raw pointer is not written to the dictionary, so it is not kept across an encode
        /// and restore.
        /// </summary>
        private unsafe byte* fLocation;

        public DeepFH(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			// If any step throws before constructed becomes true, the finally block disposes the
			// base part before the exception leaves the constructor.
			bool constructed = false;
			try
			{
				searchFH3 = false;
				searchFH8 = false;
				searchFH10 = false;
				searchFH11 = false;
				isFH3 = false;
				isFH8 = false;
				isFH10 = false;
				isFH11 = false;
				minSize = 0;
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
			dict["searchFH3"] = NSObject.Wrap(searchFH3);
			dict["searchFH8"] = NSObject.Wrap(searchFH8);
			dict["searchFH10"] = NSObject.Wrap(searchFH10);
			dict["searchFH11"] = NSObject.Wrap(searchFH11);
			dict["isFH3"] = NSObject.Wrap(isFH3);
			dict["isFH8"] = NSObject.Wrap(isFH8);
			dict["isFH10"] = NSObject.Wrap(isFH10);
			dict["isFH11"] = NSObject.Wrap(isFH11);
			dict["minSize"] = NSObject.Wrap(minSize);
			GC.KeepAlive(this);
			return dict;
		}

		public override void initWithDictionary(NSDictionary dic)
		{
			NSObject item = null;
			base.initWithDictionary(dic);
			// A null dictionary still reaches the base call first. A missing key leaves its field
			// as it was, so a partial dictionary only overrides what it holds.
			if (dic != null)
			{
				item = null;
				if (dic.TryGetValue("searchFH3", out item))
				{
					searchFH3 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchFH8", out item))
				{
					searchFH8 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchFH10", out item))
				{
					searchFH10 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("searchFH11", out item))
				{
					searchFH11 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isFH3", out item))
				{
					isFH3 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isFH8", out item))
				{
					isFH8 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isFH10", out item))
				{
					isFH10 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("isFH11", out item))
				{
					isFH11 = ((NSNumber)item).ToBool();
				}
				if (dic.TryGetValue("minSize", out item))
				{
					// The value is read back as a long and narrowed to uint. Any value written by
					// encodeToDictionary fits, so it round-trips exactly.
					minSize = (uint)((NSNumber)item).ToLong();
				}
			}
			GC.KeepAlive(this);
		}
	}
}
