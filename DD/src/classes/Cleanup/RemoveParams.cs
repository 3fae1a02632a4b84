using System.Collections.Generic;
using NortaRo;
using static DD.classes.Cleanup.CleanupRemover;

namespace DD.classes.Cleanup
{
    /// <summary>
    /// One removal of the clean-up's chosen items: how (RemoveType, and MovePath for a move), and
    /// afterwards what was removed (Count, Size), whether it failed or was cancelled, and the
    /// processed items.
    /// </summary>
    public class RemoveParams
    {
        public RmType RemoveType { get; set; }

        /// <summary>
        /// The folder the items go to when RemoveType is rmToFolder.
        /// </summary>
        public string MovePath { get; set; }

        /// <summary>
        /// The scanned drive or folder the items come from.
        /// </summary>
        public string ScanPath { get; set; }

        public ulong Count { get; set; }

        public ulong Size { get; set; }

        public bool HasErrors { get; set; }

        public bool IsCanceled { get; set; }

        public Stack<AbstractFSObject> ProcessedFiles { get; set; }
    }
}
