using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using std;

namespace NortaRo;

internal partial class DeepNTFS : DeepAbstract
{
	/// <summary>
	/// Owned by this handler; starts null and is only replaced once a scan creates it.
	/// </summary>
	public unsafe NtfsDeepScanner* ntfsScanner;

	private ulong partOffset;

	private ulong sectorSize;

	private unsafe TskDiskReader* rd;

	/// <summary>
	/// The FILE records the carver that follows the scan (in processList) has found, each with
	/// where it lies.
	/// </summary>
	private readonly List<NtfsRecord> records = new List<NtfsRecord>();

	/// <summary>
	/// Where NTFS volumes may start: from each copy of the $MFT record found (first) and from
	/// each boot sector (the volume starts there, or, for the backup at its end, that far before).
	/// </summary>
	private readonly List<NtfsVolume> volumes = new List<NtfsVolume>();

	/// <summary>
	/// A volume that may start at byte start of the scanned data: its cluster and record sizes
	/// and the clusters its $MFT lies in.
	/// </summary>
	private class NtfsVolume
	{
		public long start;
		public ulong cluster;
		public ulong recordSize;
		public List<FileRun> mft;

		/// <summary>Where record n of this volume lies on the scanned data; -1 where none can.</summary>
		public long positionOf(ulong n)
		{
			ulong vcn = n * recordSize / cluster;
			foreach (FileRun run in mft)
			{
				if (vcn < run.blockCount)
					return run.startBlock == ulong.MaxValue ? -1 : start + (long)((run.startBlock + vcn) * cluster + n * recordSize % cluster);
				vcn -= run.blockCount;
			}
			return -1;
		}

		/// <summary>
		/// The runs as byte places in the scanned data and lengths (a sparse run's place
		/// ulong.MaxValue); none when a run lies before the scanned data.
		/// </summary>
		public List<(ulong at, ulong length)> byteRuns(List<FileRun> runs)
		{
			var list = new List<(ulong at, ulong length)>();
			foreach (FileRun run in runs)
			{
				long at = start + (long)(run.startBlock * cluster);
				if (run.startBlock != ulong.MaxValue && at < 0)
					return new List<(ulong, ulong)>();
				list.Add((run.startBlock == ulong.MaxValue ? ulong.MaxValue : (ulong)at, run.blockCount * cluster));
			}
			return list;
		}
	}

	/// <summary>
	/// A file or folder read from a FILE record: its number and its folder's, its name, size and
	/// date, where its record lies on the scanned data (at, in bytes) and where its data lies:
	/// runs of clusters (a run that starts at ulong.MaxValue is sparse) or, when the record holds
	/// the data itself, those bytes (resident).
	/// </summary>
	private class NtfsRecord
	{
		public ulong id;
		public ulong parent;
		/// <summary>Null for a record that is no user file; a folder without a name hides what it holds.</summary>
		public string name;
		public bool folder;
		public ulong size;
		public ulong at;
		public DateTime? date;
		public List<FileRun> runs = new List<FileRun>();
		public byte[] resident;

		internal NSDictionary encodeToDictionary()
		{
			var d = new NSDictionary();
			d["id"] = NSObject.Wrap((long)id);
			d["parent"] = NSObject.Wrap((long)parent);
			if (name != null)
				d["name"] = NSObject.Wrap(name);
			d["folder"] = NSObject.Wrap(folder);
			d["size"] = NSObject.Wrap((long)size);
			d["at"] = NSObject.Wrap((long)at);
			if (date is DateTime t)
				d["date"] = NSObject.Wrap((t - DateTime.UnixEpoch).TotalSeconds);
			d["runs"] = new NSData(encodeRuns(runs));
			if (resident != null)
				d["resident"] = new NSData(resident);
			return d;
		}

		internal static NtfsRecord initWithDictionary(NSDictionary d)
		{
			var r = new NtfsRecord();
			NSObject o;
			r.id = (ulong)((NSNumber)d["id"]).ToLong();
			r.parent = (ulong)((NSNumber)d["parent"]).ToLong();
			if (d.TryGetValue("name", out o)) r.name = o.ToString();
			r.folder = ((NSNumber)d["folder"]).ToBool();
			r.size = (ulong)((NSNumber)d["size"]).ToLong();
			r.at = (ulong)((NSNumber)d["at"]).ToLong();
			if (d.TryGetValue("date", out o)) r.date = DateTime.UnixEpoch.AddSeconds(((NSNumber)o).ToDouble());
			r.runs = decodeRuns(((NSData)d["runs"]).Bytes);
			if (d.TryGetValue("resident", out o)) r.resident = ((NSData)o).Bytes;
			return r;
		}

		/// <summary>Runs as plist data: start and count of each, 8 bytes apiece.</summary>
		internal static byte[] encodeRuns(List<FileRun> runs)
		{
			var b = new byte[runs.Count * 16];
			for (int i = 0; i < runs.Count; i++)
			{
				BitConverter.GetBytes(runs[i].startBlock).CopyTo(b, i * 16);
				BitConverter.GetBytes(runs[i].blockCount).CopyTo(b, i * 16 + 8);
			}
			return b;
		}

		internal static List<FileRun> decodeRuns(byte[] b)
		{
			var runs = new List<FileRun>();
			for (int i = 0; i + 16 <= b.Length; i += 16)
				runs.Add(new FileRun { startBlock = BitConverter.ToUInt64(b, i), blockCount = BitConverter.ToUInt64(b, i + 8) });
			return runs;
		}
	}

	/// <summary>
	/// The first FILE record or NTFS boot sector of the data starts the carver that follows the
	/// scan to its end, gathering them.
	/// </summary>
	public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
	{
		if (scanner.quick || inProcess())
			return false;
		bool ntfs = false;
		for (int off = 0; off < scanner.blocksize && off + 512 <= size; off += 512)
			ntfs |= *(uint*)(buffer + off) == 0x454C4946 || *(ulong*)(buffer + off + 3) == 0x202020205346544EUL;
		if (!ntfs)
			return false;
		var follower = new DeepNTFS(scanner, nblock);
		follower.process(buffer, size, nblock);
		if (follower.records.Count == 0 && follower.volumes.Count == 0)
		{
			follower.Dispose();
			return false;
		}
		addToProcess(follower);
		return true;
	}

	/// <summary>
	/// Gathers the FILE records and boot sectors that start in this block (at its 512-byte steps).
	/// </summary>
	public override unsafe void process(byte* buf, int size, ulong nblock)
	{
		for (int off = 0; off < scanner.blocksize && off + 512 <= size; off += 512)
		{
			ulong at = nblock * (ulong)scanner.blocksize + (ulong)off;
			try
			{
				if (*(uint*)(buf + off) == 0x454C4946)
					readRecord(new ReadOnlySpan<byte>(buf + off, Math.Min(size - off, 4096)).ToArray(), at);
				else if (*(ulong*)(buf + off + 3) == 0x202020205346544EUL && buf[off + 510] == 0x55 && buf[off + 511] == 0xAA)
					readBootSector(new ReadOnlySpan<byte>(buf + off, 512).ToArray(), at);
			}
			catch (ArgumentException)
			{
				// A record whose fields point outside it is left out.
			}
			catch (IndexOutOfRangeException)
			{
			}
		}
	}

	private void readBootSector(byte[] b, ulong at)
	{
		ulong bps = BitConverter.ToUInt16(b, 11);
		byte spc = b[13];
		if (bps < 512 || bps > 4096 || (bps & (bps - 1)) != 0 || spc == 0)
			return;
		ulong cluster = spc <= 0x80 ? bps * spc : spc >= 0xF0 ? bps << (256 - spc) : 0;
		ulong bytes = BitConverter.ToUInt64(b, 40) * bps;
		sbyte perRecord = (sbyte)b[64];
		ulong recordSize = perRecord > 0 ? (ulong)perRecord * cluster : perRecord >= -12 ? 1UL << -perRecord : 0;
		if (cluster == 0 || recordSize < 512)
			return;
		var v = new NtfsVolume { start = (long)at, cluster = cluster, recordSize = recordSize };
		v.mft = new List<FileRun> { new FileRun { startBlock = BitConverter.ToUInt64(b, 48), blockCount = bytes / cluster } };
		volumes.Add(v);
		if (at >= bytes)
			volumes.Add(new NtfsVolume { start = (long)(at - bytes), cluster = v.cluster, recordSize = v.recordSize, mft = v.mft });
	}

	/// <summary>
	/// Reads the FILE record in b (found at byte at), once its update sequence is applied: its
	/// number, flags, $STANDARD_INFORMATION time, $FILE_NAME (a long name before the DOS one) and
	/// unnamed $DATA (resident data or runs). A torn record and an extension of another record
	/// are left out; system files and files whose data cannot be read (compressed, encrypted,
	/// elsewhere) get no name. A copy of the $MFT record tells where its volume starts.
	/// </summary>
	private void readRecord(byte[] b, ulong at)
	{
		int usaAt = BitConverter.ToUInt16(b, 4), usaCount = BitConverter.ToUInt16(b, 6);
		int used = (int)BitConverter.ToUInt32(b, 24), length = (int)BitConverter.ToUInt32(b, 28);
		if (length < 512 || length > b.Length || (length & (length - 1)) != 0 || usaCount != length / 512 + 1
			|| usaAt + 2 * usaCount > length || used > length || BitConverter.ToUInt64(b, 32) != 0)
			return;
		for (int i = 1; i < usaCount; i++)
		{
			if (b[i * 512 - 2] != b[usaAt] || b[i * 512 - 1] != b[usaAt + 1])
				return;
			b[i * 512 - 2] = b[usaAt + 2 * i];
			b[i * 512 - 1] = b[usaAt + 2 * i + 1];
		}
		var r = new NtfsRecord { id = BitConverter.ToUInt32(b, 44), at = at, folder = (BitConverter.ToUInt16(b, 22) & 2) != 0 };
		bool dosName = false, data = false, readable = true;
		ulong cluster = 0;
		for (int a = BitConverter.ToUInt16(b, 20), len; a + 16 <= used && BitConverter.ToUInt32(b, a) != 0xFFFFFFFF; a += len)
		{
			uint type = BitConverter.ToUInt32(b, a);
			len = (int)BitConverter.ToUInt32(b, a + 4);
			if (len < 16 || a + len > used)
				return;
			int value = a + BitConverter.ToUInt16(b, a + 20);
			if (type == 0x10 && b[a + 8] == 0)
			{
				long time = BitConverter.ToInt64(b, value + 8);
				if (time > 0 && time < DateTime.MaxValue.ToFileTimeUtc())
					r.date = DateTime.FromFileTimeUtc(time);
			}
			else if (type == 0x30 && b[a + 8] == 0 && (r.name == null || dosName))
			{
				r.parent = BitConverter.ToUInt64(b, value) & 0xFFFFFFFFFFFFUL;
				r.name = System.Text.Encoding.Unicode.GetString(b, value + 66, 2 * b[value + 64]);
				dosName = b[value + 65] == 2;
			}
			else if (type == 0x80 && b[a + 9] == 0 && !data)
			{
				data = true;
				readable = (BitConverter.ToUInt16(b, a + 12) & 0x40FF) == 0;
				if (b[a + 8] == 0)
				{
					r.resident = b.AsSpan(value, (int)BitConverter.ToUInt32(b, a + 16)).ToArray();
					r.size = (ulong)r.resident.Length;
				}
				else if (BitConverter.ToUInt64(b, a + 16) == 0)
				{
					r.size = BitConverter.ToUInt64(b, a + 48);
					ulong clusters = BitConverter.ToUInt64(b, a + 24) + 1;
					cluster = clusters == 0 ? 0 : BitConverter.ToUInt64(b, a + 40) / clusters;
					readable &= readRuns(b, a + BitConverter.ToUInt16(b, a + 32), a + len, r.runs);
				}
				else
					readable = false;
			}
		}
		if (r.id == 0 && cluster > 0 && r.runs.Count > 0 && r.runs[0].startBlock != ulong.MaxValue && at >= r.runs[0].startBlock * cluster)
			volumes.Insert(0, new NtfsVolume { start = (long)(at - r.runs[0].startBlock * cluster), cluster = cluster, recordSize = (ulong)length, mft = r.runs });
		if ((r.id < 16 && r.id != 5) || (!r.folder && (!data || !readable)))
			r.name = null;
		records.Add(r);
	}

	/// <summary>
	/// Decodes the run list at b[from..end) (lengths and cluster offsets, each offset from the
	/// run before; no offset: sparse) into runs; false when it is damaged.
	/// </summary>
	private static bool readRuns(byte[] b, int from, int end, List<FileRun> runs)
	{
		long lcn = 0;
		for (int i = from; i < end && b[i] != 0;)
		{
			int lengthSize = b[i] & 15, offsetSize = b[i] >> 4;
			if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || i + 1 + lengthSize + offsetSize > end)
				return false;
			ulong count = 0;
			for (int k = lengthSize; k > 0; k--)
				count = count << 8 | b[i + k];
			long delta = offsetSize == 0 ? 0 : (sbyte)b[i + lengthSize + offsetSize];
			for (int k = offsetSize - 1; k > 0; k--)
				delta = delta << 8 | b[i + lengthSize + k];
			lcn += delta;
			if (lcn < 0)
				return false;
			runs.Add(new FileRun { startBlock = offsetSize == 0 ? ulong.MaxValue : (ulong)lcn, blockCount = count });
			i += 1 + lengthSize + offsetSize;
		}
		return true;
	}

	/// <summary>
	/// The end of the data: each record goes to the volume whose $MFT puts it where it was found
	/// (the copies in $MFTMirr match none of the files), and each volume's files are reported
	/// under "Deep - NTFS" in the folders their parent records name up to the root record (5),
	/// under the volume's place when there are several.
	/// </summary>
	internal override void endOfData()
	{
		var found = new Dictionary<NtfsVolume, Dictionary<ulong, NtfsRecord>>();
		foreach (NtfsRecord r in records)
		{
			NtfsVolume v = volumes.FirstOrDefault(x => x.positionOf(r.id) == (long)r.at);
			if (v == null)
				continue;
			v = volumes.First(x => x.start == v.start);
			if (!found.ContainsKey(v))
				found[v] = new Dictionary<ulong, NtfsRecord>();
			found[v][r.id] = r;
		}
		var withFiles = found.Where(kv => kv.Value.Values.Any(r => !r.folder && r.name != null)).ToList();
		foreach (var (v, byId) in withFiles)
		{
			var folders = byId.Values.Where(r => r.folder).ToDictionary(r => r.id, r => (r.parent, r.name));
			foreach (NtfsRecord r in byId.Values)
			{
				string path = r.folder || r.name == null || r.id == 5 ? null : fileSystemPath(folders, 5, r.parent, r.name);
				if (path != null)
					scanner.addFileSystemFile(FileGroupType.LostFilerNTFS, (withFiles.Count > 1 ? "\\Volume at " + v.start : "") + path,
						r.size, v.byteRuns(r.runs), r.date, r.resident);
			}
		}
	}

	public override NSDictionary encodeToDictionary()
	{
		NSDictionary dic = base.encodeToDictionary();
		var recs = new NSArray();
		foreach (NtfsRecord r in records)
			recs.Add(r.encodeToDictionary());
		dic["records"] = recs;
		var vols = new NSArray();
		foreach (NtfsVolume v in volumes)
		{
			var d = new NSDictionary();
			d["start"] = NSObject.Wrap(v.start);
			d["cluster"] = NSObject.Wrap((long)v.cluster);
			d["recordSize"] = NSObject.Wrap((long)v.recordSize);
			d["mft"] = new NSData(NtfsRecord.encodeRuns(v.mft));
			vols.Add(d);
		}
		dic["volumes"] = vols;
		return dic;
	}

	public override void initWithDictionary(NSDictionary dic)
	{
		base.initWithDictionary(dic);
		NSObject o;
		if (dic == null)
			return;
		if (dic.TryGetValue("records", out o))
			foreach (NSObject r in (NSArray)o)
				records.Add(NtfsRecord.initWithDictionary((NSDictionary)r));
		if (dic.TryGetValue("volumes", out o))
			foreach (NSDictionary d in ((NSArray)o).Cast<NSDictionary>())
				volumes.Add(new NtfsVolume
				{
					start = ((NSNumber)d["start"]).ToLong(),
					cluster = (ulong)((NSNumber)d["cluster"]).ToLong(),
					recordSize = (ulong)((NSNumber)d["recordSize"]).ToLong(),
					mft = NtfsRecord.decodeRuns(((NSData)d["mft"]).Bytes)
				});
	}

	private unsafe void finalizeNtfsScanner()
	{
		finalizeTSKDiskReader();
	}

	/// <summary>
	/// Every native pointer starts null so Dispose can run at any point without freeing an unset
	/// pointer.
	/// </summary>
	public unsafe DeepNTFS(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		bool flag = false;
		try
		{
			ntfsScanner = null;
			rd = null;
			sectorSize = 0uL;
			partOffset = 0uL;
			flag = true;
		}
		finally
		{
			// If field setup throws, the base is disposed here because the object is never handed
			// back to a caller.
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// Both paths release the disk reader first; the finally makes sure the base is disposed even
	/// if that release throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizeTSKDiskReader();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				finalizeTSKDiskReader();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
