using Claunia.PropertyList;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace NortaRo
{
	internal partial class DeepFat32 : DeepFsRecords
	{
		private unsafe Fat32Scanner* fatScanner;
		private void Destroy()
		{
			ReleaseNative();
		}

		/// <summary>
		/// fatScanner starts null, so ReleaseNative has nothing to free until a scanner is set.
		/// </summary>
		public unsafe DeepFat32(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			bool flag = false;
			try
			{
				fatScanner = null;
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

		/// <summary>
		/// Native release runs on both paths; base disposal always follows.
		/// </summary>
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
				base.Dispose(A_0);
			}
		}

		/// <summary>
		/// 1 for a FAT32 boot sector (the first one or its backup), 2 for the start of a FAT (the
		/// media byte and the end marks of clusters 0 and 1), 0 for a block of FAT directory
		/// entries (each one free, a part of a long name or a short entry, and at least one of the
		/// last), else -1.
		/// </summary>
		protected override unsafe int recordKind(byte* p, int size)
		{
			if (bootSector(p))
			{
				return 1;
			}
			if (p[0] >= 0xF0 && (*(uint*)p & 0xFFFFFF00) == 0x0FFFFF00 && (*(uint*)(p + 4) & 0x0FFFFFFF) == 0x0FFFFFFF)
			{
				return 2;
			}
			bool any = false;
			for (int i = 0; i + 32 <= scanner.blocksize; i += 32)
			{
				byte* e = p + i;
				if (e[11] == 0x0F)
				{
					// A long name part: its number (1 to 20, 0x40 on the last) or the deleted mark.
					int seq = e[0] & 0x1F;
					if (e[12] != 0 || e[26] != 0 || e[27] != 0 || (e[0] != 0xE5 && (seq == 0 || seq > 20 || (e[0] & 0xA0) != 0)))
					{
						return -1;
					}
					continue;
				}
				if (e[0] == 0)
				{
					for (int k = 1; k < 32; k++)
					{
						if (e[k] != 0)
						{
							return -1;
						}
					}
					continue;
				}
				// Short entries: no unknown attribute or case bits, no character a short name
				// cannot hold, and a folder has no size.
				if ((e[11] & 0xC0) != 0 || (e[12] & ~0x18) != 0 || ((e[11] & 0x10) != 0 && *(uint*)(e + 28) != 0))
				{
					return -1;
				}
				for (int k = 0; k < 11; k++)
				{
					byte c = e[k];
					if ((c < 0x20 && !(k == 0 && c == 5)) || c == 0x7F || (c >= 'a' && c <= 'z') || (c < 0x80 && "\"*+,/:;<=>?[\\]|".IndexOf((char)c) >= 0))
					{
						return -1;
					}
				}
				any = true;
			}
			return any ? 0 : -1;
		}

		private static unsafe bool bootSector(byte* p)
		{
			ushort bps = *(ushort*)(p + 11);
			byte spc = p[13];
			return p[510] == 0x55 && p[511] == 0xAA && bps >= 512 && bps <= 4096 && (bps & (bps - 1)) == 0 && spc != 0
				&& (spc & (spc - 1)) == 0 && *(ushort*)(p + 14) != 0 && (p[16] == 1 || p[16] == 2) && *(ushort*)(p + 17) == 0
				&& *(ushort*)(p + 22) == 0 && *(uint*)(p + 36) != 0 && *(uint*)(p + 44) >= 2;
		}

		private static uint cluster(byte[] d, int e)
		{
			return (uint)(BitConverter.ToUInt16(d, e + 20) << 16 | BitConverter.ToUInt16(d, e + 26));
		}

		private static bool dot(byte[] d, int e, string name)
		{
			return (d[e + 11] & 0x10) != 0 && Encoding.ASCII.GetString(d, e, 11) == name.PadRight(11);
		}

		/// <summary>
		/// Places the volumes whose directories were found: for each, the cluster size and where
		/// its data area starts, as a surviving boot sector tells them, or as the folders' "."
		/// entries (their own first cluster) and the root folder (cluster 2, right where the data
		/// area starts) agree on them; then reports their files, along their FAT chains, or with
		/// their clusters one after the other where the FAT is gone.
		/// </summary>
		protected override void rebuild()
		{
			ulong bs = (ulong)scanner.blocksize;
			var dirs = new Dictionary<ulong, byte[]>();
			foreach (var (at, length, data) in readRuns(0, 0))
			{
				for (int o = 0; o + (int)bs <= length; o += (int)bs)
				{
					dirs[at + (ulong)o] = data.AsSpan(o, (int)bs).ToArray();
				}
			}
			var anchors = new List<(ulong at, ulong cluster, ulong parent)>();
			foreach (var (at, d) in dirs)
			{
				if (dot(d, 0, ".") && cluster(d, 0) >= 2)
				{
					anchors.Add((at, cluster(d, 0), dot(d, 32, "..") ? cluster(d, 32) : 0));
				}
			}
			var boots = new List<(ulong cs, ulong data, ulong root, ulong fat)>();
			foreach (ulong at in notedAt(1))
			{
				byte[] b = readScanned(at, 512);
				if (b == null || b.Length < 512)
				{
					continue;
				}
				ulong bps = BitConverter.ToUInt16(b, 11), reserved = BitConverter.ToUInt16(b, 14);
				ulong dataSectors = reserved + b[16] * (ulong)BitConverter.ToUInt32(b, 36);
				// The sector is the volume's first, or its backup (BkBootSec sectors in).
				foreach (ulong back in new ulong[] { 0, BitConverter.ToUInt16(b, 50) * bps })
				{
					if (at >= back)
					{
						boots.Add((b[13] * bps, at - back + dataSectors * bps, BitConverter.ToUInt32(b, 44), at - back + reserved * bps));
					}
				}
			}
			List<ulong> sorted = dirs.Keys.OrderBy(k => k).ToList();
			var taken = new HashSet<ulong>();
			while (true)
			{
				var score = new Dictionary<(ulong cs, ulong data), int>();
				var rootOf = new Dictionary<(ulong, ulong), ulong>();
				var fatOf = new Dictionary<(ulong, ulong), ulong>();
				foreach (var b in boots)
				{
					score[(b.cs, b.data)] = score.GetValueOrDefault((b.cs, b.data)) + 1;
					rootOf[(b.cs, b.data)] = b.root;
					fatOf[(b.cs, b.data)] = b.fat;
				}
				foreach (var a in anchors)
				{
					for (ulong cs = 512; cs <= 65536; cs *= 2)
					{
						if (a.at >= (a.cluster - 2) * cs)
						{
							var key = (cs, a.at - (a.cluster - 2) * cs);
							score[key] = score.GetValueOrDefault(key) + 1;
						}
					}
				}
				(ulong cs, ulong data) best = (0, 0);
				int bestScore = 1;
				foreach (var (key, n) in score)
				{
					ulong root = rootOf.GetValueOrDefault(key, 2UL);
					int s = n + (dirs.TryGetValue(key.data + (root - 2) * key.cs, out byte[] r) && !dot(r, 0, ".") ? 1 : 0);
					if (s > bestScore)
					{
						best = key;
						bestScore = s;
					}
				}
				if (best.cs == 0)
				{
					break;
				}
				ulong rootCluster = rootOf.GetValueOrDefault(best, 2UL);
				// Without a boot sector, the second of two FATs of the same size right before the
				// data area.
				List<ulong> fats = notedAt(2);
				ulong fat = fatOf.GetValueOrDefault(best, fats.LastOrDefault(f => f < best.data && fats.Contains(f - (best.data - f))));
				var starts = new Dictionary<ulong, ulong>();
				foreach (var a in anchors.Where(a => a.at == best.data + (a.cluster - 2) * best.cs))
				{
					starts[a.at] = a.cluster;
				}
				var found = anchors.Where(a => starts.ContainsKey(a.at)).ToList();
				anchors.RemoveAll(a => starts.ContainsKey(a.at));
				boots.RemoveAll(b => (b.cs, b.data) == best);
				ulong rootAt = best.data + (rootCluster - 2) * best.cs;
				if (dirs.ContainsKey(rootAt) && !starts.ContainsKey(rootAt))
				{
					starts[rootAt] = rootCluster;
				}
				rebuildVolume(dirs, sorted, starts, found, taken, best.cs, best.data, rootCluster, fat);
			}
		}

		/// <summary>
		/// The files of one volume: each folder's blocks are the one its first cluster starts with
		/// (starts) and the directory blocks right after it; anchors are its folders' "." entries.
		/// </summary>
		private void rebuildVolume(Dictionary<ulong, byte[]> dirs, List<ulong> sorted, Dictionary<ulong, ulong> starts,
			List<(ulong at, ulong cluster, ulong parent)> anchors, HashSet<ulong> taken, ulong cs, ulong dataAt, ulong root, ulong fat)
		{
			ulong bs = (ulong)scanner.blocksize;
			var files = new List<(ulong folder, string name, ulong cluster, ulong size, DateTime? date)>();
			var names = new List<string>();
			Dictionary<ulong, ulong> owner = owners(sorted, starts, taken);
			ulong prev = 0;
			foreach (ulong at in sorted)
			{
				if (!owner.TryGetValue(at, out ulong folder))
				{
					continue;
				}
				if (starts.ContainsKey(at) || at != prev + bs)
				{
					names.Clear();
				}
				prev = at;
				byte[] d = dirs[at];
				for (int e = 0; e + 32 <= d.Length; e += 32)
				{
					if (d[e] == 0)
					{
						continue;
					}
					if (d[e + 11] == 0x0F)
					{
						// Long name parts come last part first, the short entry after them.
						var part = new StringBuilder();
						foreach (int o in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
						{
							char c = (char)BitConverter.ToUInt16(d, e + o);
							if (c == 0 || c == 0xFFFF)
							{
								break;
							}
							part.Append(c);
						}
						names.Insert(0, d[e + 13] + "/" + part);
						continue;
					}
					byte sum = 0;
					for (int k = 0; k < 11; k++)
					{
						sum = (byte)(((sum & 1) << 7) + (sum >> 1) + d[e + k]);
					}
					bool deleted = d[e] == 0xE5;
					string name = null;
					// A deleted entry lost its first character, so its name parts cannot be checked.
					if (names.Count > 0 && names.All(n => deleted || n.StartsWith(sum + "/")))
					{
						name = string.Concat(names.Select(n => n.Substring(n.IndexOf('/') + 1)));
					}
					names.Clear();
					if (name == null)
					{
						string b = Encoding.Latin1.GetString(d, e, 8).TrimEnd(), x = Encoding.Latin1.GetString(d, e + 8, 3).TrimEnd();
						b = (d[e + 12] & 0x08) != 0 ? b.ToLowerInvariant() : b;
						x = (d[e + 12] & 0x10) != 0 ? x.ToLowerInvariant() : x;
						name = (deleted ? "_" + b.Substring(1) : d[e] == 5 ? "\u00E5" + b.Substring(1) : b) + (x.Length > 0 ? "." + x : "");
					}
					ulong c0 = cluster(d, e);
					if ((d[e + 11] & 0x10) != 0)
					{
						if (name != "." && name != ".." && c0 >= 2 && (!deleted || !folders.ContainsKey(c0)))
						{
							folders[c0] = (folder, name);
						}
					}
					else if ((d[e + 11] & 0x08) == 0 && c0 >= 2 && BitConverter.ToUInt32(d, e + 28) > 0)
					{
						files.Add((folder, name, c0, BitConverter.ToUInt32(d, e + 28), dosDate(BitConverter.ToUInt16(d, e + 24), BitConverter.ToUInt16(d, e + 22))));
					}
				}
			}
			// A folder whose entry was not found lies in the folder its ".." entry names.
			foreach (var a in anchors)
			{
				if (!folders.ContainsKey(a.cluster))
				{
					folders[a.cluster] = (a.parent < 2 ? root : a.parent, "Folder " + a.cluster);
				}
			}
			foreach (var file in files)
			{
				scanner.addFileSystemFile(FileGroupType.FAT32Deep, fileSystemPath(folders, root, file.folder, file.name), file.size,
					clusterRuns(file.cluster, file.size, cs, dataAt, fat, 0x0FFFFFFF), file.date);
			}
		}
	}
}
