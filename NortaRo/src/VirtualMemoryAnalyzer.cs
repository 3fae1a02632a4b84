/*
 * Tracks physical memory and page-file figures, using sizes gathered per page file. The
 * constructor sets its thresholds and then loads page-file data.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace NortaRo
{
	public partial class VirtualMemoryAnalyzer
	{
		private ulong prevTs;
		private ulong updateDiskFreeSpaceInterval;
		private ulong minSufficientMemory;
		private float rateForAutoPageFileMaxSize;
		private ulong totalPhys;
		private ulong prevTotalPageFile;
		private ulong prevAvailPageFile;
		private ulong prevAvailPhys;
		private uint prevMemoryLoad;
		private Dictionary<string, PagefileInfo> pageFileTotal;
		private ulong maxTotalPageFile;
		private ulong totalAllocatedSize;
		private ulong prevTsCheckingLowVM;
		public VirtualMemoryAnalyzer()
		{
			prevTs = 0uL;
			updateDiskFreeSpaceInterval = 60uL;
			// 3221225472 bytes is 3 GiB.
			minSufficientMemory = 3221225472uL;
			rateForAutoPageFileMaxSize = 2.5f;
			totalPhys = 0uL;
			prevTotalPageFile = 0uL;
			prevAvailPageFile = 0uL;
			prevAvailPhys = 0uL;
			prevMemoryLoad = 0u;
			pageFileTotal = null;
			maxTotalPageFile = 0uL;
			totalAllocatedSize = 0uL;
			prevTsCheckingLowVM = 0uL;
			// Called last, after every field has its default.
			UpdatePageFilesInfo();
		}
		public ulong GetTimestampPrevCheckingLowVM()
		{
			// Stays 0 until some other code stores a timestamp.
			return prevTsCheckingLowVM;
		}
	}
}
