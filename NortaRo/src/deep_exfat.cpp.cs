using Claunia.PropertyList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepExfat : DeepFsRecords
	{
		/// <summary>
		/// Disposed only when disposing explicitly, after the base object.
		/// </summary>
		private readonly ExfatSession m_ownSess;
		private ExfatSession m_sess;
		private unsafe _exfat_deepscan_t_* m_dscan;
		private void Destroy()
		{
			ReleaseNative();
		}

		private unsafe void ReleaseNative()
		{
			_exfat_deepscan_t_* ptr = m_dscan;
			if (ptr != null)
			{
				// The first 8 bytes of the scan struct are read before it is scrapped and deleted,
				// since the struct is gone afterwards; that value is then passed to
				// disownSafely__exfat_session.
				long num = *(long*)ptr;
				Module1.scrap__exfat_deepscan(ptr);
				Module1.delete(m_dscan, 1072uL);
				Module1.disownSafely__exfat_session(num);
				m_dscan = null;
			}
		}

		public ExfatSession session()
		{
			return m_sess;
		}

		public unsafe void makeReadyWithTskFs(TSK_FS_INFO* fs)
		{
			Module1.makeReadyWithTskFs__exfat_deepscan(m_dscan, fs);
			GC.KeepAlive(this);
		}

		public void collectFiles(ExfatLoop lp)
		{
			// Roles 4, offset 0 and 512-byte sectors; each setter returns the loop so the calls
			// chain.
			lp.setRoles(4u).setOffset(0uL).setSectorSize(512uL);
			GC.KeepAlive(this);
		}

		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			try
			{
				if (A_0)
				{
					ReleaseNative();
				}
				else
				{
					ReleaseNative();
				}
			}
			finally
			{
				// Nested finally blocks, so the owned session is disposed even if base disposal
				// throws.
				try
				{
					base.Dispose(A_0);
				}
				finally
				{
					if (A_0)
					{
						m_ownSess.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// 1 for an exFAT boot sector (the first or the backup boot region's), 2 for the start of
		/// an up-case table, 0 for a block of directory entries (an entry set whose checksum holds
		/// starts in it, or it holds the root folder's bitmap and up-case entries), else -1.
		/// </summary>
		protected override unsafe int recordKind(byte* p, int size)
		{
			var d = new ReadOnlySpan<byte>(p, size);
			if (d.Slice(3, 8).SequenceEqual("EXFAT   "u8) && p[510] == 0x55 && p[511] == 0xAA)
			{
				return 1;
			}
			// The table maps the characters up to 0x60 to themselves and 'a' to 'A'.
			int i = 0;
			while (i < 0x61 && ((ushort*)p)[i] == i)
			{
				i++;
			}
			if (i == 0x61 && ((ushort*)p)[i] == 'A')
			{
				return 2;
			}
			bool bitmap = false, upcase = false;
			for (int e = 0; e + 32 <= scanner.blocksize; e += 32)
			{
				bitmap |= p[e] == 0x81;
				upcase |= p[e] == 0x82;
				if ((p[e] | 0x80) == 0x85 && entrySet(d.Slice(e)).name != null)
				{
					return 0;
				}
			}
			return bitmap && upcase ? 0 : -1;
		}

		/// <summary>
		/// The entry set (file, stream extension and name entries, in use or deleted) at the start
		/// of d, when its checksum holds: its name (else null), attributes, stream flags, first
		/// cluster, size, date and how many entries it takes.
		/// </summary>
		private static (string name, int attributes, int flags, ulong cluster, ulong size, DateTime? date, int entries) entrySet(ReadOnlySpan<byte> d)
		{
			int count = d.Length >= 64 ? d[1] : 0;
			if ((d[0] | 0x80) != 0x85 || count < 2 || count > 18 || 32 * (count + 1) > d.Length || (d[32] | 0x80) != 0xC0)
			{
				return default;
			}
			int length = d[35];
			int names = (length + 14) / 15;
			ushort sum = 0;
			for (int i = 0; i < 32 * (count + 1); i++)
			{
				// A deleted set keeps its checksum over the entry types in use.
				if (i != 2 && i != 3)
				{
					sum = (ushort)(((sum & 1) << 15) + (sum >> 1) + ((i & 31) == 0 ? d[i] | 0x80 : d[i]));
				}
			}
			if (length == 0 || names > count - 1 || sum != BitConverter.ToUInt16(d.Slice(2)))
			{
				return default;
			}
			var name = new StringBuilder();
			for (int j = 0; j < names; j++)
			{
				if ((d[64 + 32 * j] | 0x80) != 0xC1)
				{
					return default;
				}
				name.Append(MemoryMarshal.Cast<byte, char>(d.Slice(66 + 32 * j, 30)));
			}
			name.Length = length;
			uint time = BitConverter.ToUInt32(d.Slice(12));
			return (name.ToString(), BitConverter.ToUInt16(d.Slice(4)), d[33], BitConverter.ToUInt32(d.Slice(52)), BitConverter.ToUInt64(d.Slice(56)),
				dosDate(time >> 16, time & 0xFFFF), count + 1);
		}

		/// <summary>
		/// Places each root folder found (the one holding the bitmap and up-case entries): its
		/// cluster size and where its cluster heap starts, as a surviving boot sector tells them,
		/// or as its up-case table's place, its folders' first clusters and its bitmap's size (the
		/// clusters must fit the source) agree on them; then reports the files of its folders. A
		/// file or folder without a FAT chain (NoFatChain), or whose FAT is gone (the FAT is known
		/// only from a boot sector), takes clusters that follow one another.
		/// </summary>
		protected override void rebuild()
		{
			ulong bs = (ulong)scanner.blocksize;
			var sets = new List<(ulong at, (string name, int attributes, int flags, ulong cluster, ulong size, DateTime? date, int entries) set)>();
			var roots = new List<(ulong at, ulong upcase, ulong bitmap)>();
			List<ulong> dirs = notedAt(0);
			foreach (var (at, length, data) in readRuns(0, 32 * 19))
			{
				ulong upcase = 0, bitmap = 0;
				for (int e = 0; e < length; e += 32)
				{
					ulong block = at + (ulong)e / bs * bs;
					if (e % (int)bs == 0)
					{
						upcase = bitmap = 0;
					}
					if (data[e] == 0x81)
					{
						bitmap = BitConverter.ToUInt64(data, e + 24);
					}
					if (data[e] == 0x82)
					{
						upcase = BitConverter.ToUInt32(data, e + 20);
					}
					if (upcase >= 2 && bitmap > 0)
					{
						roots.Add((block, upcase, bitmap));
						upcase = 0;
					}
					var set = entrySet(data.AsSpan(e));
					if (set.name != null)
					{
						sets.Add((block, set));
						e += 32 * (set.entries - 1);
					}
				}
			}
			var dirBlocks = new HashSet<ulong>(dirs);
			var rootBlocks = new HashSet<ulong>(roots.Select(r => r.at));
			var boots = notedAt(1).Select(at => (at, data: readScanned(at, 512))).Where(b => b.data != null && b.data.Length == 512).ToList();
			var taken = new HashSet<ulong>();
			foreach (var root in roots)
			{
				(ulong cs, ulong heap, ulong fat) best = (0, 0, 0);
				foreach (var (at, b) in boots)
				{
					ulong bps = 1UL << b[108], cs = bps << b[109];
					foreach (ulong back in new ulong[] { 0, 12 * bps })
					{
						ulong heap = at - back + BitConverter.ToUInt32(b, 88) * bps;
						if (at >= back && b[108] >= 9 && b[108] <= 12 && heap + (BitConverter.ToUInt32(b, 96) - 2) * cs == root.at)
						{
							best = (cs, heap, at - back + BitConverter.ToUInt32(b, 80) * bps);
						}
					}
				}
				int bestScore = -1;
				foreach (ulong up in best.cs == 0 ? notedAt(2) : new List<ulong>())
				{
					for (ulong cs = 512; cs <= 1UL << 25; cs *= 2)
					{
						ulong heap = up - (root.upcase - 2) * cs;
						if (up < (root.upcase - 2) * cs || root.at < heap || (root.at - heap) % cs != 0 || heap + (root.bitmap - 1) * 8 * cs >= scanner.dataSize)
						{
							continue;
						}
						int score = sets.Count(s => (s.set.attributes & 0x10) != 0 && s.set.cluster >= 2
							&& dirBlocks.Contains(heap + (s.set.cluster - 2) * cs) && !rootBlocks.Contains(heap + (s.set.cluster - 2) * cs));
						if (score >= bestScore)
						{
							best = (cs, heap, 0);
							bestScore = score;
						}
					}
				}
				if (best.cs != 0)
				{
					rebuildVolume(sets, dirs, root.at, best.cs, best.heap, best.fat, taken);
				}
			}
		}

		private void rebuildVolume(List<(ulong at, (string name, int attributes, int flags, ulong cluster, ulong size, DateTime? date, int entries) set)> sets,
			List<ulong> dirs, ulong rootAt, ulong cs, ulong heap, ulong fat, HashSet<ulong> taken)
		{
			ulong root = (rootAt - heap) / cs + 2;
			var starts = new Dictionary<ulong, ulong> { [rootAt] = root };
			foreach (var (at, s) in sets.Where(s => (s.set.attributes & 0x10) != 0 && s.set.cluster >= 2))
			{
				foreach (var (run, bytes) in clusterRuns(s.cluster, s.size, cs, heap, (s.flags & 2) != 0 ? 0 : fat, 0xFFFFFFFF))
				{
					for (ulong k = 0; k < bytes; k += cs)
					{
						starts.TryAdd(run + k, s.cluster);
					}
				}
			}
			Dictionary<ulong, ulong> owner = owners(dirs, starts, taken);
			foreach (var (at, s) in sets)
			{
				if (owner.TryGetValue(at, out ulong folder) && (s.attributes & 0x10) != 0 && s.cluster >= 2)
				{
					folders.TryAdd(s.cluster, (folder, s.name));
				}
			}
			foreach (var (at, s) in sets)
			{
				if (owner.TryGetValue(at, out ulong folder) && (s.attributes & 0x10) == 0 && s.cluster >= 2 && s.size > 0)
				{
					scanner.addFileSystemFile(FileGroupType.EXFATDeep, fileSystemPath(folders, root, folder, s.name), s.size,
						clusterRuns(s.cluster, s.size, cs, heap, (s.flags & 2) != 0 ? 0 : fat, 0xFFFFFFFF), s.date);
				}
			}
		}
	}
}
