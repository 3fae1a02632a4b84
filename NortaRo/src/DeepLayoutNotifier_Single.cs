/*
 * Sends partition start and end events to subscribers for a layout that has one partition
 * beginning at position 0.
 */
using Claunia.PropertyList;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace NortaRo
{
	internal class DeepLayoutNotifier_Single : DeepLayoutNotifier
	{
		protected DiskInfo m_singlePartition;
		internal DeepLayoutNotifier_Single(DiskInfo part)
		{
			m_singlePartition = part;
		}
		/// <summary>
		/// One call can fire both events. With a size of 1000, moving from 0 to 2000 sends
		/// partitionStarted and then partitionEnded.
		/// </summary>
		public override void advanceToPosition(ulong nextPos)
		{
			if (m_position == 0L && 0uL < nextPos)
			{
				using List<DeepLayoutSubscriber>.Enumerator enumerator = m_subscribers.GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						enumerator.Current.partitionStarted(m_singlePartition, 0uL);
					}
					while (enumerator.MoveNext());
				}
			}
			if (m_position < m_singlePartition.size && m_singlePartition.size <= nextPos)
			{
				ulong size = m_singlePartition.size;
				using List<DeepLayoutSubscriber>.Enumerator enumerator = m_subscribers.GetEnumerator();
				if (enumerator.MoveNext())
				{
					do
					{
						enumerator.Current.partitionEnded(m_singlePartition, size);
					}
					while (enumerator.MoveNext());
				}
			}
			// Updated only after the events, so both checks compare against the previous position.
			m_position = nextPos;
		}
	}
}
