/*
 * Declares a detector type with many public per-format search flags and private counters for a
 * sectored layout. The constructor zeroes the counters, then clears every search flag inside a
 * guarded block. A static constructor fills a shared list of extension names.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepDOC : DeepAbstract
	{
		/// <summary>
		/// Lowercase extensions of the types listed for labeling; 13 entries.
		/// </summary>
		public static string[] typesWithLabeling;
		/// <summary>
		/// Public fields, each cleared in the constructor, so a caller turns on a format by setting
		/// its flag after construction.
		/// </summary>
		public bool searchXLS;
		public bool searchDOC;
		public bool searchPPT;
		public bool searchCFB;
		public bool searchEMB;
		public bool searchMAX;
		public bool searchSDA;
		public bool searchSDC;
		public bool searchXLR;
		public bool searchALBM;
		public bool searchJNB;
		public bool searchWPS;
		public bool searchPUB;
		public bool searchMSG;
		public bool searchAMB;
		public bool searchSDW;
		public bool searchFLA;
		public bool searchVSD;
		public bool searchSLDPRT;
		public bool searchQPW;
		public bool searchP65;
		public bool searchDGN;
		public bool searchDB;
		public bool searchWDB;
		public bool searchMWS;
		public bool searchRVT;
		public bool searchHWP;
		public bool searchQBB;
		public bool searchIPT;
		public bool searchAAF;
		public bool searchJTD;
		public bool searchJTDC;
		public bool searchMSI;
		public bool searchRPH;
		public bool searchPCBDOC;
		public bool searchPCBLIB;
		public bool searchSCHDOC;
		public bool searchSCHLIB;
		/// <summary>
		/// The twelve layout counters have no initializer here; the constructor writes zero to each
		/// one explicitly.
		/// </summary>
		private uint m_numExtraFATBlocks;
		private uint m_num_fat_sec;
		private uint m_num_mini_fat_sec;
		private uint m_sec_size;
		private uint m_mini_sec_size;
		private uint m_fat_entries;
		private uint m_mini_fat_entries;
		private uint m_mini_fat_sec_start;
		private uint m_FIRST_SECTOR_OFFSET;
		private uint m_shortStreamStartBlock;
		private uint m_shortStreamOffset;
		private uint m_shortStreamSize;
		/// <summary>
		/// All layout counters start at zero, until a header is parsed.
		/// </summary>
		public DeepDOC(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			m_numExtraFATBlocks = 0u;
			m_num_fat_sec = 0u;
			m_num_mini_fat_sec = 0u;
			m_sec_size = 0u;
			m_mini_sec_size = 0u;
			m_fat_entries = 0u;
			m_mini_fat_entries = 0u;
			m_mini_fat_sec_start = 0u;
			m_FIRST_SECTOR_OFFSET = 0u;
			m_shortStreamStartBlock = 0u;
			m_shortStreamOffset = 0u;
			m_shortStreamSize = 0u;
			// Search flags start off; if setup throws, the base object is disposed.
			bool flag = false;
			try
			{
				searchXLS = false;
				searchDOC = false;
				searchPPT = false;
				searchCFB = false;
				searchEMB = false;
				searchMAX = false;
				searchSDA = false;
				searchSDC = false;
				searchXLR = false;
				searchALBM = false;
				searchJNB = false;
				searchWPS = false;
				searchPUB = false;
				searchMSG = false;
				searchAMB = false;
				searchSDW = false;
				searchFLA = false;
				searchVSD = false;
				searchSLDPRT = false;
				searchQPW = false;
				searchP65 = false;
				searchDGN = false;
				searchDB = false;
				searchWDB = false;
				searchMWS = false;
				searchRVT = false;
				searchHWP = false;
				searchQBB = false;
				searchIPT = false;
				searchAAF = false;
				searchJTD = false;
				searchJTDC = false;
				searchMSI = false;
				searchRPH = false;
				searchPCBDOC = false;
				searchPCBLIB = false;
				searchSCHDOC = false;
				searchSCHLIB = false;
				// Set as the last step of the try, so it is true only when every flag assignment
				// before it completed.
				flag = true;
			}
			finally
			{
				// Runs base.Dispose only when an exception left the try early; that exception
				// still propagates afterward, so the caller never receives a half-built object.
				if (!flag)
				{
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Runs once before the type is first used, so typesWithLabeling is filled before any
		/// instance can read it.
		/// </summary>
		static DeepDOC()
		{
			// Each entry is the lowercase suffix of a search flag on this class, so "jtdc" pairs
			// with searchJTDC and "sdw" with searchSDW.
			typesWithLabeling = new string[13]
			{
				"jtd", "jtdc", "msi", "doc", "xls", "ppt", "vsd",
				"jnb", "max", "qpw", "sda", "sdc", "sdw"
			};
		}
	}
}
