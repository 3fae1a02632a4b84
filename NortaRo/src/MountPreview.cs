/*
 * Serves a read-only Dokan file system for the files held in previewFilesMap, each keyed by its
 * full virtual path. They are exposed under top-level folders whose extension equals
 * previewFolderExt and under a folder named after the GUID in _uid. mount picks a temporary
 * directory as the mount point, falling back to a free drive letter, and runs the blocking Dokan
 * loop on a task. unmount removes the mount points and waits up to five seconds for that loop to
 * end. The Unmounted callback clears the map and state, and while autoRemount is still set it asks
 * Mounter to unmount and mount the preview again.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DokanNet;
using DokanNet.Logging;
using System.Collections.Specialized;

namespace NortaRo
{
    partial class MountPreview : MountDokany
    {
        /// <summary>
        /// Set to 1 by mount and cleared by unmount or a failed mount. Unmounted reads it to decide
        /// whether to schedule a remount.
        /// </summary>
        int autoRemount = 0;
        string previewFolderExt;
        string _uid;
        /// <summary>
        /// Maps a full virtual path such as \&lt;folder&gt;&lt;ext&gt;\&lt;name&gt; to the
        /// AbstractFile it serves. The OrderedDictionary indexer returns null for a missing key,
        /// and the lookups below treat that null as "not a file". Every access is locked because
        /// Dokan callbacks and Unmounted run on different threads.
        /// </summary>
        OrderedDictionary previewFilesMap;

        internal override void __mount( object m )
        {
            // Runs on the task started by mount and stays inside dokanMount until the file system
            // is unmounted. Every exception is swallowed, so unmounted is set to 1 whenever the
            // loop ends, and unmount polls for that.
            NullLogger logger = new NullLogger();
            string mp = (string)m;

            try {
                dokanMount(mp,DokanOptions.MountManager|DokanOptions.WriteProtection,logger);
            }
            catch ( DokanException ) {
            }
            catch( Exception ) {
            }
            unmounted = 1;
        }

        void _mount()
        {
            // Runs on a task started by Unmounted when autoRemount is set. The 500 ms pause
            // separates the old unmount from the new mount.
            Mounter.shared.unmountPreview();
            System.Threading.Thread.Sleep(500);
            Mounter.shared.mountPreview();
            GC.KeepAlive(this);
        }

      public int mount()
      {
         lock(this) {
            // An existing mount path means a mount is already running, which is reported as 1.
            // Without Dokan installed, the result is 0.
            if ( _mountPath != null ) { GC.KeepAlive(this); return(1); }
            if ( !Mounter.isDokanInstalled ) { GC.KeepAlive(this); return(0); }
            try {
               autoRemount = 1;
               unmounted = 0;
               // GetTempFileName creates an empty file with a unique name. Deleting it and
               // creating a directory under that name gives an empty directory to mount on.
               _mountPath = System.IO.Path.GetTempFileName();
               try {
                  System.IO.File.Delete(_mountPath);
                  System.IO.Directory.CreateDirectory(_mountPath);
               }
               catch (Exception) {
                  // If the directory route throws, a free drive letter is used instead. Having
                  // none throws into the outer handler, which clears _mountPath and autoRemount so
                  // the method returns 0.
                  string d = getUnusedDriveLetter();
                  _mountPath = d;
                  if ( d == null ) {  throw new Exception("no available disk letter"); }
               }
               string mp = _mountPath;
               Console.WriteLine("Preview mount to: "+mp);
               // A new GUID for each mount. It names the extra top-level folder that CreateFile
               // and GetFileInformation accept, and unmount passes it to getMountPaths.
               _uid = System.Guid.NewGuid().ToString();

               // The task is not awaited, so a return of 1 means the mount was started, not that
               // Dokan has finished mounting.
               System.Threading.Tasks.Task t= new System.Threading.Tasks.Task(__mount,mp);
               t.Start();
            }
            catch( Exception e ) {
               string m = e.Message;
               Console.WriteLine("MountPreview error: "+m);
               _mountPath = null;
               autoRemount = 0;
            }
            GC.KeepAlive(this);
            return(_mountPath != null)?1:0;
         }
      }

      public void unmount()
      {
         string mountPath;
         lock(this) {
            // autoRemount is cleared under the lock before the mount point is removed, so the
            // Unmounted callback for this deliberate unmount does not schedule a remount.
            mountPath = _mountPath;  if ( mountPath == null ) { GC.KeepAlive(this); return; }
            autoRemount = 0;
         }

            try {
               // Every mount point found for this mount's GUID is removed. If none is found, the
               // stored path is removed instead.
               var paths = getMountPaths(_uid);
               if ( paths.Count > 0 ) {
                  foreach ( string p in paths ) {
                     Console.WriteLine("Unmount preview from "+p);
                     removeMountPoint(p);
                  }
               }
               else {
                  Console.WriteLine("Unmount preview from "+mountPath);
                  removeMountPoint(mountPath);
               }
            }
            catch ( Exception e ) {
               string m = e.Message;
               Console.WriteLine("UnmountPreview error: "+m);
            }

            // Polls every 100 ms for up to 5000 ms until __mount sets unmounted. After that the
            // method returns even if the Dokan loop is still running.
            UInt64 st = Module1.GetTickCount64();
            if ( unmounted == 0 ) {
               do {
                  if ( (Module1.GetTickCount64()-st) >= 5000 ) { break; }
                  Module1.Sleep(100);
               } while( unmounted == 0 );
            }

            GC.KeepAlive(this);
      }

        // IDokanOperations overrides
        public override NtStatus CreateFile(string fileName, DokanNet.FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, IDokanFileInfo info)
        {
                NtStatus result = DokanResult.Success;

                if ( info != null )
                {
                    // For directory opens, CreateNew is denied. Open fails with FileNotFound
                    // unless the path is the root, a top-level name ending in previewFolderExt, or
                    // \<_uid>. Other modes succeed without any check.
                    if ( info.IsDirectory ) {
                        if ( mode == FileMode.CreateNew ) {
                            result = DokanResult.AccessDenied;
                        }
                        else {
                            if ( mode == FileMode.Open && fileName != @"\" ) {
                                string ext = previewFolderExt;
                                // \a<ext> passes because its directory is \ and its extension
                                // matches. \a<ext>\b fails because its directory is not the root.
                                if ( Path.GetDirectoryName(fileName) != @"\" || Path.GetExtension(fileName) != ext ) {
                                    if ( fileName != @"\"+_uid ) {
                                        result = DokanResult.FileNotFound;
                                    }
                                }
                            }
                        }
                    }
                    else {
                        AbstractFile f;
                        // A non-directory open looks the path up in the map first; only mapped
                        // paths count as files.
                        lock(previewFilesMap) { f = previewFilesMap[fileName] as AbstractFile; }
                        if ( f == null ) {
                            string ext = previewFolderExt;
                            // An unmapped path that is an accepted folder is opened as a directory
                            // by setting IsDirectory; anything else is not found. The root is
                            // tested separately because GetDirectoryName returns null for it,
                            // which would fail the directory comparison.
                            if ( fileName != @"\" && (Path.GetDirectoryName(fileName) != @"\" || Path.GetExtension(fileName) != ext) && fileName != @"\"+_uid ) {
                                result = DokanResult.FileNotFound;
                            }
                            else {
                                info.IsDirectory = true;
                            }
                        }
                        else switch (mode)
                        {
                        case FileMode.CreateNew:
                        case FileMode.Truncate:
                            result = DokanResult.AccessDenied;
                            break ;
                        case FileMode.Open:
                            info.Context = f;
                            break ;
                        }
                    }
                }

            GC.KeepAlive(this);
            return(result);
        }

        public override NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
                NtStatus result = DokanResult.Success;
                fileInfo = default(FileInformation);

               // Folder paths accepted by CreateFile are reported as read-only, zero-length
               // directories dated with Mounter's modificationDate. Every other path has to be in
               // the map.
               if ( fileName == @"\" || (fileName != @"\" && Path.GetDirectoryName(fileName) == @"\" && Path.GetExtension(fileName) == previewFolderExt) || fileName == @"\"+_uid ) {
                  DateTime created = Mounter.shared.modificationDate;
                  fileInfo = new FileInformation {
                     FileName = Path.GetFileName(fileName),
                     Attributes = FileAttributes.Directory|FileAttributes.ReadOnly,
                     CreationTime = created, LastAccessTime = created, LastWriteTime = created,
                     Length = 0
                  };
               }
               else {
                  AbstractFile f;
                  lock(previewFilesMap) { f = previewFilesMap[fileName] as AbstractFile; }
                  if ( f == null ) { result = DokanResult.FileNotFound; }
                  else {
                     // A file without its own modified date uses Mounter's modificationDate for
                     // all three times.
                     DateTime created = (f.modifiedDate != null)?(DateTime)f.modifiedDate:Mounter.shared.modificationDate;
                     fileInfo = new FileInformation {
                        FileName = Path.GetFileName(fileName),
                        Attributes = FileAttributes.ReadOnly,
                        CreationTime = created,
                        LastAccessTime = created, LastWriteTime = created, Length=(long)f.size
                     };
                  }
               }

            GC.KeepAlive(this);
            return(result);
        }

        public override NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
                files = new List<FileInformation>();

            lock(previewFilesMap) {
                IDictionaryEnumerator en = previewFilesMap.GetEnumerator();
                while( en.MoveNext() ) {
                     AbstractFile f = en.Value as AbstractFile;
                     // Lists only the entries whose key sits directly in the requested folder.
                     // Listing the root returns nothing, even though it still reports Success.
                     if ( fileName == @"\" || fileName != Path.GetDirectoryName((string)(en.Key)) ) { continue; }
                     if ( f.fileName == null ) { continue; } // safety verification now that we are synchonized
                     DateTime created = (f.modifiedDate != null)?(DateTime)f.modifiedDate:Mounter.shared.modificationDate;
                     files.Add(new FileInformation {
                        FileName = Path.GetFileName((string)en.Key),
                        Attributes = FileAttributes.ReadOnly,
                        CreationTime = created,
                        LastAccessTime = created, LastWriteTime = created, Length=(long)f.size
                     });
                }

            GC.KeepAlive(this);
            }
            return(DokanResult.Success);
        }

        public override NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = "DiskDrill preview";
            fileSystemName = "DiskDrill/Preview";

            return( base.GetVolumeInformation(out volumeLabel, out features, out fileSystemName, out maximumComponentLength, info) );
        }

        public override NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
            // _detectMountPath runs on its own task, so this callback returns to Dokan without
            // waiting for it.
            var t = new System.Threading.Tasks.Task(_detectMountPath);
            t.Start();
            GC.KeepAlive(this);
            var a = new object[]{};
            return Trace2(nameof(Mounted), null, info, DokanResult.Success, a);
        }

        public override NtStatus Unmounted(IDokanFileInfo info)
        {
           // The map is emptied before the mount state is reset, so a later lookup finds no files.
           lock(previewFilesMap) { previewFilesMap.Clear(); }

           var r = default(NtStatus);
           lock(this) {
               try {
                  // Removes the directory used as the mount point and ignores any failure. The
                  // path and GUID are then cleared so mount can run again.
                  System.IO.Directory.Delete(_mountPath);
               }
               catch( Exception ) {
               }
               _mountPath = null;
               _uid = null;
            // autoRemount is still set only when unmount was not called. In that case Dokan ending
            // on its own starts _mount on a separate task.
            if ( autoRemount > 0 ) {
               System.Threading.Tasks.Task t= new System.Threading.Tasks.Task(_mount);
               t.Start();
            }
            GC.KeepAlive(this);
            var a = new object[]{};
            r = Trace2(nameof(Unmounted), null, info, DokanResult.Success, a);
           }
           return(r);
        }
    }
}
