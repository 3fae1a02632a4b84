using Claunia.PropertyList;
using System;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace NortaRo
{
	internal partial class DeepLayoutNotifier_Many : DeepLayoutNotifier
	{
		private DiskInfo[] m_partitions;
		private uint[] m_offsets;
		private uint m_index;
		internal DeepLayoutNotifier_Many(DiskInfo[] partitions)
		{
			m_partitions = partitions;
			MakeReady();
		}
		/// <summary>
		/// Each code packs a partition index with a start or end bit, so 5 means partition 2, end.
		/// </summary>
		private int ComparePartition(uint lf, uint rt)
		{
			byte b;
			byte b2;
			ulong num;
			ulong num2;
			DiskInfo diskInfo = m_partitions[lf >> 1];
			b = (byte)(lf & 1);
			DiskInfo diskInfo2 = m_partitions[rt >> 1];
			b2 = (byte)(rt & 1);
			if (diskInfo == diskInfo2)
			{
				if (b < b2)
				{
					return -1;
				}
				if (b > b2)
				{
					return 1;
				}
				return 0;
			}
			// A boundary's position is the offset for a start and offset plus size for an end.
			num2 = diskInfo.offset;
			if (b != 0)
			{
				num2 += diskInfo.size;
			}
			num = diskInfo2.offset;
			if (b2 != 0)
			{
				num += diskInfo2.size;
			}
			if (num2 < num)
			{
				GC.KeepAlive(this);
				return -1;
			}
			if (num2 > num)
			{
				return 1;
			}
			// At the same position an end sorts before a start, so an adjacent partition closes
			// before the next one opens.
			if (b < b2)
			{
				return 1;
			}
			if (b > b2)
			{
				return -1;
			}
			return 0;
		}
		/// <summary>
		/// Returns how many boundaries from m_index onward lie at or before nextPos.
		/// </summary>
		private uint CalculIndexStep(ulong nextPos)
		{
		DiskInfo[] partitions = m_partitions;
		uint num = m_index;
		while (num < m_offsets.Length)
		{
			uint num2 = m_offsets[num];
				DiskInfo diskInfo = partitions[num2 >> 1];
				byte b = (byte)(num2 & 1);
			ulong num3 = ((b != 0) ? (diskInfo.size + diskInfo.offset) : diskInfo.offset);
			if (nextPos < num3)
			{
				break;
			}
			// A start exactly at nextPos is not yet passed and stops the count; an end there is
			// counted.
			if (nextPos == num3 && b == 0)
			{
				break;
			}
			num++;
		}
		GC.KeepAlive(this);
		return num - m_index;
	}
};
}
