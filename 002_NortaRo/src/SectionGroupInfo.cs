using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

/// <summary>
/// Groups found sections by disk offset, tracking their count and min-max offset span.
/// </summary>
internal class SectionGroupInfo
{
	public ulong diskOffsetMin;
	public ulong diskOffsetMax;
	public uint sectorSize;
	public uint count = 1u;
	public static int clusterSizeCount;
	public static uint[] clusterSizeValues;
	static SectionGroupInfo()
	{
		int num = 0;
		uint[] array = null;
		clusterSizeCount = num;
		clusterSizeValues = array;
		// Cluster sizes in sectors; the last, 1024, sets the hash used by getHash.
		uint[] array2 = new uint[9] { 4u, 8u, 16u, 32u, 64u, 128u, 256u, 512u, 1024u };
		clusterSizeValues = array2;
		clusterSizeCount = clusterSizeValues.Length;
	}
	public SectionGroupInfo(SectionGroupInfo source)
	{
		diskOffsetMin = source.diskOffsetMin;
		diskOffsetMax = source.diskOffsetMax;
		sectorSize = source.sectorSize;
		count = source.count;
	}
	public SectionGroupInfo(ulong block, uint sectorSize)
		: this(block, sectorSize, 0u)
	{
	}
	public SectionGroupInfo(ulong block, uint sectorSize, uint offset)
	{
		this.sectorSize = sectorSize;
		// For example block 10, sector size 512 and offset 4 give 5124.
		ulong num = sectorSize * block + offset;
		diskOffsetMin = num;
		diskOffsetMax = num;
	}
	public uint getOffsetForClusterSizeSectors(uint clusterSizeSectors, uint startSector)
	{
		uint num = sectorSize;
		// Masking needs a power-of-two cluster size, for example 512 times 8 gives mask 4095;
		// subtracting the start sector may wrap round as uint.
		return (uint)((int)(diskOffsetMin & num * clusterSizeSectors - 1) - (int)(num * startSector));
	}
	public uint getOffsetForClusterSizeBytes(uint clusterSizeBytes, uint startSector)
	{
		return (uint)((int)(diskOffsetMin & clusterSizeBytes - 1) - (int)(sectorSize * startSector));
	}
	/// <summary>
	/// Offset within a 1024-sector cluster, so groups that share cluster alignment share a hash.
	/// </summary>
	public uint getHash()
	{
		int num = clusterSizeCount - 1;
		uint num2 = clusterSizeValues[num];
		return getOffsetForClusterSizeSectors(num2, 0u);
	}
	/// <summary>
	/// Adds the other group's count and widens this span to cover both; returns the new count.
	/// </summary>
	public uint increaseCount(SectionGroupInfo an)
	{
		uint num = an.count + count;
		count = num;
		ulong num2 = diskOffsetMin;
		ulong num3 = diskOffsetMax;
		ulong num4 = num2;
		if (num2 >= an.diskOffsetMin)
		{
			num4 = an.diskOffsetMin;
		}
		diskOffsetMin = num4;
		ulong num5 = num3;
		if (num3 <= an.diskOffsetMax)
		{
			num5 = an.diskOffsetMax;
		}
		diskOffsetMax = num5;
		return num;
	}
	public uint getCount()
	{
		return count;
	}
};
