/*
 * Serves as the base for decoders driven by a DeepScanner. Each decoder is tied to a start block
 * and tracks file size, an integrity flag, a detected file name and a modification date. Decoders
 * live in the scanner's processList, and the helpers here add, remove, trim and look up entries by
 * exact runtime type. The virtual process, scanForSignature, probeWithMedia and Dispose hooks do
 * nothing here for subclasses to override. encodeToDictionary and initWithDictionary persist the
 * shared state as a property list, and subclasses call them first and then add their own keys.
 */
using System;
using System.IO;
using Claunia.PropertyList;
using NortaRo.Extensions;

namespace NortaRo
{
    internal partial class DeepAbstract : DBCoding, IDisposable
    {
        /// <summary>
        /// Normally set through setDetectedFileName, but initWithDictionary assigns it directly
        /// without those checks.
        /// </summary>
        private string _detectedFileName;
        /// <summary>
        /// Only a DateTime value is written by encodeToDictionary; any other value type is skipped.
        /// </summary>
        public ValueType modifiedDate;
        public DeepScanner scanner;
        public ulong startBlock;
        public ulong fileSize;
        public bool badFileDataIntegrity;

        /// <summary>
        /// Runs subclass cleanup through Dispose(false) when Dispose() was never called, because
        /// Dispose() suppresses finalization.
        /// </summary>
        ~DeepAbstract()
        {
            unsafe
            {
                Dispose(false);
            }
        }

        public DeepAbstract(DeepScanner _scanner, ulong block)
        {
            scanner = _scanner;
            startBlock = block;
            fileSize = 0;
            badFileDataIntegrity = false;
        }

        public virtual unsafe void process(byte* buf, int size, ulong nblock)
        {
            // Method area intentionally left blank
        }

        public virtual unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            return false;
        }

        /// <summary>
        /// Scans from the end and removes only the last entry that is this exact instance. It
        /// returns true even when the instance was not in the list.
        /// </summary>
        public bool removeMe()
        {
            int i = scanner.processList.Count - 1;
            while (i >= 0)
            {
                if (scanner.processList[i] == this)
                {
                    scanner.processList.RemoveAt(i);
                    break;
                }
                i--;
            }

            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Groups output per thousand files when splitting is enabled. For example, fcnt 2500 gives
        /// "ext\Group 3", while any count below 1000 returns ext unchanged.
        /// </summary>
        public string folderName(string ext, ulong fcnt)
        {
            if (scanner.fsplit1000 && fcnt >= 1000)
            {
                string result = string.Format("{0}\\Group {1}", ext, (int)(fcnt / 1000) + 1);

                GC.KeepAlive(this);
                return result;
            }

            return ext;
        }

        /// <summary>
        /// Describes the file as one extent with its block count rounded up. For example, fileSize
        /// 5000 with blocksize 4096 gives 1 block plus a remainder, so 2 blocks. A fileSize of 0
        /// gives 0 blocks, and scanner.blocksize must be non-zero.
        /// </summary>
        public AbstractFilePlace buildFilePlace()
        {
            AbstractFilePlace result = new AbstractFilePlace();
            result.size = 1;
            result.m_block[0u].startBlock = this.startBlock;
            result.m_block[0u].blockCount = this.fileSize / (ulong)(scanner.blocksize);
            if ((this.fileSize % (ulong)(scanner.blocksize)) != 0)
            {
                result.m_block[0u].blockCount++;
            }

            return result;
        }

        /// <summary>
        /// Acts only when the list holds more than 5 entries. Scanning backward, j captures the
        /// first match, which is the highest-index entry of this runtime type. That entry is
        /// removed when at least 5 entries share the type; for example, with matches at indexes 1
        /// to 5, index 5 is removed.
        /// </summary>
        public void fixList()
        {
            if (this.scanner.processList.Count > 5)
            {
                int i;
                int count = 0;
                int j = 0;
                i = scanner.processList.Count - 1;
                if (i >= 0)
                {
                    do
                    {
                        Type decoderType = this.GetType();
                        if (this.scanner.processList[i].GetType() == decoderType)
                        {
                            j = (count != 0) ? j : i;
                            count++;
                        }
                        i--;
                    } while (i >= 0);

                    if (count >= 5)
                    {
                        this.scanner.processList.RemoveAt(j);
                    }
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// Removes every entry whose runtime type equals this one's, this instance included.
        /// Walking backward keeps the lower indexes valid after each RemoveAt.
        /// </summary>
        public void fixListWithClearAll()
        {
            if (scanner.processList.Count != 0)
            {
                int i;
                i = scanner.processList.Count - 1;
                if (i >= 0)
                {
                    do
                    {
                        Type decoderType = this.GetType();
                        if (this.scanner.processList[i].GetType() == decoderType)
                        {
                            this.scanner.processList.RemoveAt(i);
                        }
                        i--;
                    } while (i >= 0);
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// True when any entry has exactly this runtime type, which includes this instance if it is
        /// registered. Subclasses do not count.
        /// </summary>
        public bool inProcess()
        {
            if (scanner.processList.Count != 0)
            {
                int i;
                i = scanner.processList.Count - 1;
                if (i >= 0)
                {
                    do
                    {
                        Type decoderType = this.GetType();
                        if (this.scanner.processList[i].GetType() == decoderType)
                        {
                            GC.KeepAlive(this);
                            return true;
                        }
                        i--;
                    } while (i >= 0);
                }
            }

            return false;
        }

        public string detectedFileName()
        {
            return _detectedFileName;
        }

        /// <summary>
        /// A null or invalid name clears the field. Otherwise the name is trimmed, passed through
        /// fixFilePath, given backslash separators and cut to its last path component by
        /// Path.GetFileName. A '-' is appended unless it ends in '-' or '_', and results outside 2
        /// to 128 characters are discarded. For example, "x" becomes "x-", which is kept at length
        /// 2.
        /// </summary>
        public void setDetectedFileName(string name)
        {
            if (name != null && name.isFileNameValid())
            {
                string fixedFilePath = AbstractFile.fixFilePath(name.Trim());
                _detectedFileName = fixedFilePath.Replace('/', '\\');

                if (_detectedFileName.Contains("\\"))
                {
                    _detectedFileName = Path.GetFileName(_detectedFileName);
                }

                if (_detectedFileName != null && !_detectedFileName.EndsWith("-") && !_detectedFileName.EndsWith("_"))
                {
                    _detectedFileName += "-";
                }

                if (_detectedFileName == null || _detectedFileName.Length > 128 || _detectedFileName.Length < 2)
                {
                    _detectedFileName = null;
                }
            }
            else {
                _detectedFileName = null;
            }
        }

        /// <summary>
        /// Registers the given decoder, not this one, and returns it so the caller can keep using
        /// it.
        /// </summary>
        public DeepAbstract addToProcess(DeepAbstract deep)
        {
            scanner.processList.Add(deep);

            GC.KeepAlive(this);
            return deep;
        }

        public virtual unsafe AbstractFile probeWithMedia(TSK_FS_INFO* media, long offset)
        {
            return null;
        }

        /// <summary>
        /// Unsigned values are stored as signed longs. The unchecked casts here and in
        /// initWithDictionary round-trip every 64-bit value, including those above long.MaxValue.
        /// </summary>
        public virtual NSDictionary encodeToDictionary()
        {
            NSDictionary dic = new NSDictionary();
            NSNumber valStartBlock = NSObject.Wrap((long)startBlock);
            dic["startBlock"] = valStartBlock;

            NSNumber valFileSize = NSObject.Wrap((long)fileSize);
            dic["fileSize"] = valFileSize;

            NSNumber valBadFileDataIntegrity = NSObject.Wrap(badFileDataIntegrity);
            dic["badFileDataIntegrity"] = valBadFileDataIntegrity;

            if (_detectedFileName != null)
            {
                NSObject valDetectedFileName = NSObject.Wrap(_detectedFileName);
                dic["detectedFileName"] = valDetectedFileName;
            }

            // Stored as seconds since the Unix epoch as a double. The DateTime's Kind is not taken
            // into account when subtracting.
            if (modifiedDate is DateTime date)
            {
                NSNumber valModifiedDate = NSObject.Wrap((date - DateTime.UnixEpoch).TotalSeconds);
                dic["modifiedDate"] = valModifiedDate;
            }

            GC.KeepAlive(this);
            return dic;
        }

        /// <summary>
        /// Applies only the keys present, so absent keys keep their constructor values.
        /// </summary>
        public virtual void initWithDictionary(NSDictionary dic)
        {
            NSObject aux = null;

            if (dic != null)
            {
                aux = null;
                if (dic.TryGetValue("startBlock", out aux))
                {
                    this.startBlock = (ulong)((NSNumber)aux).ToLong();
                }

                if (dic.TryGetValue("fileSize", out aux))
                {
                    this.fileSize = (ulong)((NSNumber)aux).ToLong();
                }

                if (dic.TryGetValue("badFileDataIntegrity", out aux))
                {
                    this.badFileDataIntegrity = ((NSNumber)aux).ToBool();
                }

                if (dic.TryGetValue("detectedFileName", out aux))
                {
                    this._detectedFileName = (string)aux.ToObject();
                }

                if (dic.TryGetValue("modifiedDate", out aux))
                {
                    // DateTime.UnixEpoch has Kind Utc, so the restored date is a UTC DateTime.
                    DateTime date = DateTime.UnixEpoch.AddSeconds(((NSNumber)aux).ToDouble());
                    this.modifiedDate = date;
                }
            }

            GC.KeepAlive(this);
        }

        /// <summary>
        /// The base hook is empty. Overrides release their own resources and then call this with
        /// the same flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Suppressing finalization after cleanup keeps the finalizer from running Dispose(false) a
        /// second time.
        /// </summary>
        public void Dispose()
        {
            unsafe
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
            GC.KeepAlive(this);
        }

        #region Strings

        /// <summary>
        /// Label prefixes, each ending in " - ". They are static and not readonly, so they can be
        /// reassigned at run time.
        /// </summary>
        public static string msg1001 = "VP6 Video - ";
        public static string msg1002 = "CRW Image - ";
        public static string msg1003 = "ARI Alexa Raw - ";
        public static string msg1004 = "EXR OpenEXR - ";
        public static string msg1005 = "EXT4 Linux Group Descriptor Table - ";
        public static string msg1006 = "LinuxPartition - ";
        #endregion
    }
}
