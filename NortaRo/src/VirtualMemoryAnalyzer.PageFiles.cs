using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NortaRo
{
	/// <summary>
	/// Page-file and memory figures of the Windows host, read with GlobalMemoryStatusEx,
	/// NtQuerySystemInformation (SystemPageFileInformation) and the PagingFiles setting.
	/// </summary>
	public partial class VirtualMemoryAnalyzer
	{
		[StructLayout(LayoutKind.Sequential)]
		private struct MEMORYSTATUSEX
		{
			public uint dwLength;
			public uint dwMemoryLoad;
			public ulong ullTotalPhys;
			public ulong ullAvailPhys;
			public ulong ullTotalPageFile;
			public ulong ullAvailPageFile;
			public ulong ullTotalVirtual;
			public ulong ullAvailVirtual;
			public ulong ullAvailExtendedVirtual;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct SYSTEM_PAGEFILE_INFORMATION
		{
			public uint NextEntryOffset;
			public uint TotalSize;
			public uint TotalInUse;
			public uint PeakUsage;
			public ushort NameLength;
			public ushort NameMaximumLength;
			public IntPtr NameBuffer;
		}

		private const int SystemPageFileInformation = 18;

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

		[DllImport("ntdll.dll")]
		private static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int infoLength, out int returnLength);

		[DllImport("kernel32.dll")]
		private static extern void GetSystemInfo(out SYSTEM_INFO lpSystemInfo);

		[StructLayout(LayoutKind.Sequential)]
		private struct SYSTEM_INFO
		{
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public IntPtr lpMinimumApplicationAddress;
			public IntPtr lpMaximumApplicationAddress;
			public UIntPtr dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;
		}

		/// <summary>
		/// Whether the memory the scan may still use (free physical memory plus what the page
		/// files have free and may still grow by) is below minSufficientMemory. The figures are
		/// read again at most every updateDiskFreeSpaceInterval seconds.
		/// </summary>
		public bool isLowVirtualMemory()
		{
			if (!OperatingSystem.IsWindows())
			{
				return false;
			}
			ulong now = (ulong)Environment.TickCount64 / 1000uL;
			prevTsCheckingLowVM = now;
			if (now - prevTs >= updateDiskFreeSpaceInterval || prevTs == 0uL)
			{
				prevTs = now;
				UpdatePageFilesInfo();
			}
			ulong canGrow = maxTotalPageFile > totalAllocatedSize ? maxTotalPageFile - totalAllocatedSize : 0uL;
			return prevAvailPhys + prevAvailPageFile + canGrow < minSufficientMemory;
		}

		/// <summary>
		/// Refreshes the memory figures and, per page file, its allocated size and the size it may
		/// grow to (its configured maximum, or rateForAutoPageFileMaxSize times the physical memory
		/// when the system manages it).
		/// </summary>
		public void UpdatePageFilesInfo()
		{
			if (!OperatingSystem.IsWindows())
			{
				return;
			}
			MEMORYSTATUSEX status = new MEMORYSTATUSEX();
			status.dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
			if (GlobalMemoryStatusEx(ref status))
			{
				totalPhys = status.ullTotalPhys;
				prevTotalPageFile = status.ullTotalPageFile;
				prevAvailPageFile = status.ullAvailPageFile;
				prevAvailPhys = status.ullAvailPhys;
				prevMemoryLoad = status.dwMemoryLoad;
			}

			// Configured sizes, in MB: "C:\pagefile.sys 0 0" (0 0 or no numbers: system managed),
			// "?:\pagefile.sys" (system managed on every drive).
			Dictionary<string, ulong> configuredMax = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);
			bool allSystemManaged = false;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management"))
			{
				string[] pagingFiles = key?.GetValue("PagingFiles") as string[];
				if (pagingFiles != null)
				{
					foreach (string entry in pagingFiles)
					{
						string[] parts = entry.Split(' ', StringSplitOptions.RemoveEmptyEntries);
						if (parts.Length == 0)
						{
							continue;
						}
						if (parts[0].StartsWith("?:"))
						{
							allSystemManaged = true;
							continue;
						}
						ulong maxMb = 0uL;
						if (parts.Length >= 3)
						{
							ulong.TryParse(parts[2], out maxMb);
						}
						configuredMax[parts[0]] = maxMb * 1024uL * 1024uL;
					}
				}
			}

			GetSystemInfo(out SYSTEM_INFO si);
			ulong pageSize = si.dwPageSize != 0 ? si.dwPageSize : 4096u;
			Dictionary<string, PagefileInfo> files = new Dictionary<string, PagefileInfo>(StringComparer.OrdinalIgnoreCase);
			int length = 4096;
			IntPtr buffer = IntPtr.Zero;
			try
			{
				int rc;
				while (true)
				{
					buffer = Marshal.AllocHGlobal(length);
					rc = NtQuerySystemInformation(SystemPageFileInformation, buffer, length, out int needed);
					// STATUS_INFO_LENGTH_MISMATCH: grow and ask again.
					if (rc == unchecked((int)0xC0000004))
					{
						Marshal.FreeHGlobal(buffer);
						buffer = IntPtr.Zero;
						length = Math.Max(length * 2, needed);
						continue;
					}
					break;
				}
				if (rc == 0)
				{
					IntPtr entry = buffer;
					while (true)
					{
						SYSTEM_PAGEFILE_INFORMATION spi = Marshal.PtrToStructure<SYSTEM_PAGEFILE_INFORMATION>(entry);
						string name = spi.NameBuffer != IntPtr.Zero ? Marshal.PtrToStringUni(spi.NameBuffer, spi.NameLength / 2) : "";
						// The kernel names it "\??\C:\pagefile.sys".
						if (name.StartsWith("\\??\\"))
						{
							name = name.Substring(4);
						}
						PagefileInfo info = new PagefileInfo();
						info.allocatedSize = spi.TotalSize * pageSize;
						ulong maxSize;
						if (!allSystemManaged && configuredMax.TryGetValue(name, out maxSize) && maxSize > 0uL)
						{
							info.maxSize = maxSize;
						}
						else
						{
							info.maxSize = (ulong)(totalPhys * rateForAutoPageFileMaxSize);
						}
						if (info.maxSize < info.allocatedSize)
						{
							info.maxSize = info.allocatedSize;
						}
						files[name] = info;
						if (spi.NextEntryOffset == 0)
						{
							break;
						}
						entry = IntPtr.Add(entry, (int)spi.NextEntryOffset);
					}
				}
			}
			finally
			{
				if (buffer != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(buffer);
				}
			}

			pageFileTotal = files;
			maxTotalPageFile = 0uL;
			totalAllocatedSize = 0uL;
			foreach (PagefileInfo info in files.Values)
			{
				maxTotalPageFile += info.maxSize;
				totalAllocatedSize += info.allocatedSize;
			}
		}
	}
}
