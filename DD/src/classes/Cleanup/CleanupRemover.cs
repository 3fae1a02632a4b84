using System;
using System.Collections.Generic;
using System.Linq;
using NortaRo;
using NortaRo.Cleanup.Remover;

namespace DD.classes.Cleanup
{
    /// <summary>
    /// Removes the clean-up's Caddy items one by one in the chosen way (NortaRo's FileRemover),
    /// reporting each item before and after, and the progress in 32768-byte blocks.
    /// </summary>
    public class CleanupRemover
    {
        public enum RmType
        {
            rmNone,
            rmToBin,
            rmPermanently,
            rmToFolder
        }

        private const ulong BlockSize = 32768;

        private readonly Func<RangeWithStage, bool> _progress;
        private readonly Action<string, bool, Stack<Tuple<string, bool>>> _complete;
        private readonly Action<string> _preRemove;
        private readonly Action<string, bool, uint> _postRemove;

        public CleanupRemover(Func<RangeWithStage, bool> progress, Action<string, bool, Stack<Tuple<string, bool>>> complete,
            Action<string> preRemove, Action<string, bool, uint> postRemove)
        {
            _progress = progress;
            _complete = complete;
            _preRemove = preRemove;
            _postRemove = postRemove;
        }

        /// <summary>
        /// Runs on the caller's thread until every item is handled or progress returns false.
        /// complete gets the last error (or null), whether every item went, and each path with its
        /// result.
        /// </summary>
        public void StartRemoving(RemoveParams p)
        {
            var results = new Stack<Tuple<string, bool>>();
            string lastError = null;
            bool success = true;
            List<AbstractFSObject> items = Global.Instance.CleanupScanner.Caddy.ToList();
            ulong total = 0;
            foreach (AbstractFSObject item in items) total += item.size;
            ulong totalBlocks = total / BlockSize;
            ulong done = 0;

            foreach (AbstractFSObject item in items)
            {
                string path = item.fileName;
                bool isFolder = item is ExistingFolder;
                _preRemove?.Invoke(path);
                uint hr;
                switch (p.RemoveType)
                {
                    case RmType.rmPermanently:
                        hr = FileRemover.DeletePermanently(path, isFolder);
                        break;
                    case RmType.rmToFolder:
                        hr = FileRemover.MoveToFolder(path, isFolder, p.MovePath);
                        break;
                    case RmType.rmToBin:
                        hr = FileRemover.MoveToRecycleBin(path, isFolder);
                        break;
                    default:
                        hr = (uint)CopyEngineResult.Fail;
                        break;
                }
                bool ok = hr == FileRemover.S_OK;
                if (!ok)
                {
                    success = false;
                    lastError = Global.Instance.CleanupScanner.OperationErrors.TryGetValue((CopyEngineResult)hr, out string msg) ? msg : string.Format("0x{0:X8}", hr);
                }
                results.Push(Tuple.Create(path, ok));
                _postRemove?.Invoke(path, ok, hr);

                done += item.size;
                var range = new RangeWithStage();
                range.location = done / BlockSize;
                range.length = totalBlocks;
                if (_progress != null && !_progress(range))
                {
                    success = false;
                    break;
                }
            }
            _complete?.Invoke(lastError, success, results);
        }
    }
}
