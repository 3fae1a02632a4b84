/*
 * Tracks a scan position across several partitions by working on codes that pack a partition index
 * and a start-or-end flag. ComparePartition orders these boundary codes. CalculIndexStep counts
 * how many of them, starting at m_index, a new position has passed.
 */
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
			// Runs only once m_partitions has been stored.
			MakeReady();
		}
		/// <summary>
		/// Each code is index*2 plus 1 for an end. At the same position an end sorts before a
		/// start, so A ending at 100 comes before B starting at 100.
		/// </summary>
		private int ComparePartition(uint lf, uint rt)
		{
			byte lfIsEnd;
			byte rtIsEnd;
			ulong rtPos;
			ulong lfPos;
			DiskInfo lfPartition = m_partitions[lf >> 1];
			lfIsEnd = (byte)(lf & 1);
			DiskInfo rtPartition = m_partitions[rt >> 1];
			rtIsEnd = (byte)(rt & 1);
			if (lfPartition == rtPartition)
			{
				if (lfIsEnd < rtIsEnd)
				{
					return -1;
				}
				if (lfIsEnd > rtIsEnd)
				{
					return 1;
				}
				return 0;
			}
			lfPos = lfPartition.offset;
			if (lfIsEnd != 0)
			{
				lfPos += lfPartition.size;
			}
			rtPos = rtPartition.offset;
			if (rtIsEnd != 0)
			{
				rtPos += rtPartition.size;
			}
			if (lfPos < rtPos)
			{
				GC.KeepAlive(this);
				return -1;
			}
			if (lfPos > rtPos)
			{
				return 1;
			}
			if (lfIsEnd < rtIsEnd)
			{
				return 1;
			}
			if (lfIsEnd > rtIsEnd)
			{
				return -1;
			}
			return 0;
		}
		/// <summary>
		/// Returns a step count and leaves m_index unchanged. Boundaries [start 0, end 100, start
		/// 100] with nextPos 100 give 2: the end at 100 is passed, but the start at 100 is not.
		/// </summary>
		private uint CalculIndexStep(ulong nextPos)
		{
		DiskInfo[] partitions = m_partitions;
		uint index = m_index;
		while (index < m_offsets.Length)
		{
			uint code = m_offsets[index];
				DiskInfo partition = partitions[code >> 1];
				byte isEnd = (byte)(code & 1);
			ulong boundary = ((isEnd != 0) ? (partition.size + partition.offset) : partition.offset);
			if (nextPos < boundary)
			{
				break;
			}
			if (nextPos == boundary && isEnd == 0)
			{
				break;
			}
			index++;
		}
		GC.KeepAlive(this);
		return index - m_index;
	}
};
}
