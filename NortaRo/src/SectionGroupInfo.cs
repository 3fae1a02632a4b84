/*
 * Groups sector hits by disk byte offset. Each group keeps a count and the lowest and highest
 * offsets merged into it.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

internal class SectionGroupInfo
{
	public ulong diskOffsetMin;
	public ulong diskOffsetMax;
	public uint sectorSize;
	public uint count = 1u;
	public static int clusterSizeCount;
	/// <summary>
	/// Cluster sizes are counted in sectors and are powers of two from 4 to 1024.
	/// </summary>
	public static uint[] clusterSizeValues;
	static SectionGroupInfo()
	{
		clusterSizeCount = 0;
		clusterSizeValues = null;
		clusterSizeValues = new uint[9] { 4u, 8u, 16u, 32u, 64u, 128u, 256u, 512u, 1024u };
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
		// With block 10, sectorSize 512 and offset 0, both bounds start at 5120.
		ulong diskOffset = sectorSize * block + offset;
		diskOffsetMin = diskOffset;
		diskOffsetMax = diskOffset;
	}
	/// <summary>
	/// Masking with size-1 gives the remainder only when sectorSize*clusterSizeSectors is a power
	/// of two. With offset 5000, sectorSize 512, 8 sectors and startSector 1: 5000&amp;4095 is 904,
	/// and 904-512 gives 392. A negative result wraps as a uint.
	/// </summary>
	public uint getOffsetForClusterSizeSectors(uint clusterSizeSectors, uint startSector)
	{
		return (uint)((int)(diskOffsetMin & sectorSize * clusterSizeSectors - 1) - (int)(sectorSize * startSector));
	}
	public uint getOffsetForClusterSizeBytes(uint clusterSizeBytes, uint startSector)
	{
		return (uint)((int)(diskOffsetMin & clusterSizeBytes - 1) - (int)(sectorSize * startSector));
	}
	public uint getHash()
	{
		// Uses the largest size, 1024 sectors, with no start sector.
		return getOffsetForClusterSizeSectors(clusterSizeValues[clusterSizeCount - 1], 0u);
	}
	/// <summary>
	/// Adds the other group's count, widens the min and max range to cover both groups, and returns
	/// the new total.
	/// </summary>
	public uint increaseCount(SectionGroupInfo an)
	{
		uint newCount = an.count + count;
		count = newCount;
		ulong oldMin = diskOffsetMin;
		ulong oldMax = diskOffsetMax;
		ulong min = oldMin;
		if (oldMin >= an.diskOffsetMin)
		{
			min = an.diskOffsetMin;
		}
		diskOffsetMin = min;
		ulong max = oldMax;
		if (oldMax <= an.diskOffsetMax)
		{
			max = an.diskOffsetMax;
		}
		diskOffsetMax = max;
		return newCount;
	}
	public uint getCount()
	{
		return count;
	}
};
