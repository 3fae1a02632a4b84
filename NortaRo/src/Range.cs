using System;

namespace NortaRo
{
    /// <summary>
    /// A span of bytes (or of items, for progress reports): where it starts and how long it is.
    /// Declared in NortaRo so that the project's own Range is used instead of System.Range.
    /// </summary>
    public class Range
    {
        public ulong location;
        public ulong length;

        public Range()
        {
        }

        public Range(ulong location, ulong length)
        {
            this.location = location;
            this.length = length;
        }
    }

    public partial class RangeWithFile
    {
        public RangeWithFile()
        {
        }

        public RangeWithFile(ulong location, ulong length, ulong curSize, ulong totalSize, AbstractFSObject file)
            : base(location, length)
        {
            this.curSize = curSize;
            this.totalSize = totalSize;
            this.file = file;
        }
    }

    public partial class RangeWithStage
    {
        public RangeWithStage()
        {
        }

        public RangeWithStage(ulong location, ulong length, string stage)
            : base(location, length)
        {
            this.stage = stage;
        }
    }

    /// <summary>
    /// Progress of a deep scan: the scanned position and the disk length, with the stage text.
    /// </summary>
    public class RangeWithStageDeep : RangeWithStage
    {
        public RangeWithStageDeep()
        {
        }

        public RangeWithStageDeep(ulong location, ulong length, string stage)
            : base(location, length, stage)
        {
        }
    }

    /// <summary>
    /// The kinds of entries in a backup's log.
    /// </summary>
    public enum LogItemType
    {
        ltUnknown = 0,
        ltStart,
        ltComplete,
        ltContinued,
        ltInterrupted,
        ltInterruptedSD,
        ltReconnectedSD,
        ltRemapStart,
        ltRemapDone,
        ltStageStart,
        ltUserPaused
    }

    /// <summary>
    /// One entry of a backup's log, taken by the host with RangeBackup.takeLog.
    /// </summary>
    public class LogItem
    {
        public LogItemType type;
        public string description;
        public DateTime date;

        public LogItem(LogItemType type, string description)
        {
            this.type = type;
            this.description = description;
            date = DateTime.Now;
        }
    }
}
