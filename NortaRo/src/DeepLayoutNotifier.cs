using System;
using System.Collections.Generic;

namespace NortaRo
{
    /// <summary>
    /// Told when the deep scan's read position enters and leaves a partition of the source.
    /// </summary>
    internal interface DeepLayoutSubscriber
    {
        void partitionStarted(DiskInfo partition, ulong position);
        void partitionEnded(DiskInfo partition, ulong position);
    }

    /// <summary>
    /// Follows the deep scan's read position over the source's partition layout and tells the
    /// subscribers each time a partition starts or ends.
    /// </summary>
    internal class DeepLayoutNotifier
    {
        protected ulong m_position;
        protected List<DeepLayoutSubscriber> m_subscribers = new List<DeepLayoutSubscriber>();

        internal void subscribe(DeepLayoutSubscriber subscriber)
        {
            if (subscriber != null && !m_subscribers.Contains(subscriber))
                m_subscribers.Add(subscriber);
        }

        internal void unsubscribe(DeepLayoutSubscriber subscriber)
        {
            m_subscribers.Remove(subscriber);
        }

        internal ulong position => m_position;

        /// <summary>
        /// Moves the position to nextPos (a byte offset on the source). A source without partitions
        /// only keeps the position.
        /// </summary>
        public virtual void advanceToPosition(ulong nextPos)
        {
            m_position = nextPos;
        }

        /// <summary>
        /// The notifier that fits the source: one partition starting at zero, or the list of
        /// partitions on a disk.
        /// </summary>
        internal static DeepLayoutNotifier create(DiskInfo source, DiskInfo[] partitions)
        {
            if (partitions != null && partitions.Length > 0)
                return new DeepLayoutNotifier_Many(partitions);
            if (source != null)
                return new DeepLayoutNotifier_Single(source);
            return new DeepLayoutNotifier();
        }
    }

    internal partial class DeepLayoutNotifier_Many
    {
        /// <summary>
        /// Builds the boundary list: each partition gives a start code (index * 2) and an end code
        /// (index * 2 + 1), sorted by position with ComparePartition.
        /// </summary>
        private void MakeReady()
        {
            int n = m_partitions == null ? 0 : m_partitions.Length;
            m_offsets = new uint[n * 2];
            for (uint i = 0; i < (uint)n * 2; i++)
                m_offsets[i] = i;
            Array.Sort(m_offsets, (a, b) => ComparePartition(a, b));
            m_index = 0;
            m_position = 0;
        }

        /// <summary>
        /// Tells the subscribers about every boundary passed between the old position and nextPos,
        /// in the order they lie on the source.
        /// </summary>
        public override void advanceToPosition(ulong nextPos)
        {
            uint step = CalculIndexStep(nextPos);
            for (uint k = 0; k < step; k++)
            {
                uint code = m_offsets[m_index + k];
                DiskInfo part = m_partitions[code >> 1];
                bool isEnd = (code & 1) != 0;
                ulong pos = isEnd ? part.offset + part.size : part.offset;
                foreach (DeepLayoutSubscriber s in m_subscribers.ToArray())
                {
                    if (isEnd)
                        s.partitionEnded(part, pos);
                    else
                        s.partitionStarted(part, pos);
                }
            }
            m_index += step;
            m_position = nextPos;
        }
    }
}
