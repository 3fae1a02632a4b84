/*
 * Serves the selected disk's session results as a read-only Dokan file system. getAtPath resolves
 * each Dokan path: the root maps to SessionManager's structured files, and any other path is
 * looked up in the folder SessionManager returns for its parent directory. CreateFile keeps an
 * opened file in info.Context so ReadFile can pass it to readFileData, and directory listings walk
 * a folder's children by index. mount prefers a free drive letter, otherwise a temporary
 * directory, and runs Dokan on a task. unmount removes the mount point, notifies Mounter and waits
 * up to five seconds for the loop to end.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using DokanNet;
using DokanNet.Logging;

namespace NortaRo
{
    class MountSession : MountDokany
    {
        // Dokan's paths and the results' names are Windows paths: split at backslashes on every system.
        static string dirOf( string p ) { int i = p.LastIndexOf('\\'); return ( i <= 0 ) ? @"\" : p.Substring(0, i); }
        /// <summary>
        /// Examples: dirOf of \a\b.txt is \a, and dirOf of \a is \ because its only backslash is at
        /// index 0. nameOf of \a\b.txt is b.txt, and a name with no backslash is returned whole.
        /// </summary>
        static string nameOf( string p ) { return p.Substring(p.LastIndexOf('\\') + 1); }

        /// <summary>
        /// Returns null when no disk is selected, when the parent folder is unknown, or when the
        /// lookup throws. Callers turn null into FileNotFound or an empty listing.
        /// </summary>
        AbstractFSObject getAtPath( string path )
        {
            var si = DisksEnumerator.shared.selected;
            if ( si == null ) { GC.KeepAlive(this); return null; }

            if ( path != null && path != @"\" ) {
                try {
                    var d = SessionManager.shared.getFolderFor(dirOf(path));
                    if ( d != null ) { var ret = d.fsObjectOf(path); GC.KeepAlive(this); return(ret); }
                }
                catch(Exception) {
                }
                GC.KeepAlive(this);
                return null;
            }
            else {
                // Both a null path and \ resolve to the session's top-level structured files.
                var si2 = SessionManager.shared.structuredFiles();
                GC.KeepAlive(this);
                return(si2);
            }
        }

      public int mount()
      {
         lock(this) {
            var si = DisksEnumerator.shared.selected;
            // A session needs a selected disk. With none, or without Dokan installed, the result
            // is 0. An existing mount path returns 1.
            if ( si == null ) { GC.KeepAlive(this); return(0); }
            if ( _mountPath != null ) { GC.KeepAlive(this); return(1); }
            if ( !Mounter.isDokanInstalled ) { GC.KeepAlive(this); return(0); }

            try {
            // A free drive letter is tried first. Only when none is available is a temporary file
            // turned into an empty directory of the same name to mount on.
            string d = getUnusedDriveLetter();
            _mountPath = d;
            if ( d == null ) {
               string tmp = System.IO.Path.GetTempFileName();
               _mountPath = tmp;
               System.IO.File.Delete(tmp);
               System.IO.Directory.CreateDirectory(_mountPath);
            }
            string mp = _mountPath;
            // Reset before the task starts. unmount polls this flag until it becomes nonzero.
            unmounted = 0;
            Console.WriteLine("Session mount to: "+mp);

            // Runs the blocking Dokan loop on a task, so a return of 1 means the mount was
            // started.
            System.Threading.Tasks.Task t= new System.Threading.Tasks.Task(__mount,mp);
            t.Start();
            }
            catch( Exception e ) {
               string m = e.Message;
               Console.WriteLine("MountSession error: "+m);
            }
            GC.KeepAlive(this);
            return(_mountPath != null)?1:0;
         }
      }

      public void unmount()
      {
         string mountPath;
         lock(this) {
            // Only the path is read under the lock. Removing the mount point and waiting happen
            // outside it, because Unmounted takes the same lock while the wait is in progress.
            mountPath = _mountPath; if ( mountPath == null ) { GC.KeepAlive(this); return; }
         }

            try {
            removeMountPoint(mountPath);
            }
            catch ( Exception e ) {
               string m = e.Message;
               Console.WriteLine("UnmountSession error: "+m);
            }

            // Mounter is notified even when removing the mount point failed.
            Mounter.shared._notifySessionUnmount();

            // Polls every 100 ms for at most 5000 ms for the unmounted flag, then returns either
            // way.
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
                // Directory opens are accepted in every mode except CreateNew, without checking
                // that the folder exists.
                if ( info.IsDirectory ) {
                    if ( mode == FileMode.CreateNew ) {
                        result = DokanResult.AccessDenied;
                    }
                }
                else switch (mode)
                {
                case FileMode.CreateNew:
                case FileMode.Truncate:
                    result = DokanResult.AccessDenied;
                    break ;
                case FileMode.Open:
                    // Open resolves the path. A folder result becomes a directory open with no
                    // context, so only files stay in info.Context for ReadFile.
                    info.Context = getAtPath(fileName);
                    if ( info.Context == null ) { result = DokanResult.FileNotFound; break ; }
                    if ( info.Context is AbstractFolder ) {
                        info.Context = null;
                        info.IsDirectory = true;
                    }
                    break ;
                }
            }

            GC.KeepAlive(this);
            return(result);
        }

        public override NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, IDokanFileInfo info)
        {
            NtStatus result = DokanResult.Success;
            fileInfo = default(FileInformation);

            // Both folders and files are reported read-only. Folders use Mounter's
            // modificationDate and a length of zero.
            AbstractFSObject o= getAtPath(fileName);
            if ( o == null ) { result = DokanResult.FileNotFound; }
            else {
            AbstractFolder d = o as AbstractFolder;

            if ( d != null ) {
                DateTime created = Mounter.shared.modificationDate;
                fileInfo = new FileInformation {
                    FileName = nameOf(d.fileName),
                    Attributes = FileAttributes.Directory|FileAttributes.ReadOnly,
                    CreationTime = created, LastAccessTime = created, LastWriteTime = created,
                    Length = 0
                };
            }
            else {
                AbstractFile f = o as AbstractFile;
                string name = nameOf(f.fileName);
                // Files without their own modified date fall back to Mounter's modificationDate.
                DateTime created = (f.modifiedDate != null)?(DateTime)f.modifiedDate:Mounter.shared.modificationDate;
                fileInfo = new FileInformation {
                    FileName = name,
                    Attributes = FileAttributes.ReadOnly,
                    CreationTime = created,
                    LastAccessTime = created, LastWriteTime = created, Length=(long)f.size
                };
            }
            }

            GC.KeepAlive(this);
            return(result);
        }

        public override NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            // CreateFile keeps the opened file in info.Context; a read without it looks the path up.
            AbstractFile f = (info.Context as AbstractFile) ?? (getAtPath(fileName) as AbstractFile);
            return readFileData(fileName, f, buffer, out bytesRead, offset, info);
        }

        public override NtStatus FindFiles(string fileName, out IList<FileInformation> files, IDokanFileInfo info)
        {
            files = new List<FileInformation>();

            AbstractFolder f = getAtPath(fileName) as AbstractFolder;
            // A missing path or a non-folder gives an empty listing that still returns Success.
            long cnt = (f != null)?f.childrenCount : 0;

            if ( cnt > 0 ) {
            for( long i=0, e=cnt; i<e; i++ ) {
               AbstractFSObject o = f.childAtIndex(i);
               AbstractFolder fo = o as AbstractFolder;
               // Each child is handled on its own, so an exception from one entry drops only that
               // entry. Null children are skipped.
               try {
               if ( fo != null ) {
                  files.Add(new FileInformation
                  {
                     FileName = nameOf(fo.fileName),
                     Attributes = FileAttributes.Directory|FileAttributes.ReadOnly,
                     CreationTime = Mounter.shared.modificationDate, LastAccessTime = Mounter.shared.modificationDate, LastWriteTime = Mounter.shared.modificationDate,
                     Length = 0
                  });
               }
               else if ( o != null ) {
                  AbstractFile fil = o as AbstractFile;
                  string name = nameOf(fil.fileName);
                  DateTime created = (fil.modifiedDate != null)?(DateTime)fil.modifiedDate:Mounter.shared.modificationDate;
                  files.Add(new FileInformation
                  {
                     FileName = name,
                     Attributes = FileAttributes.ReadOnly,
                     CreationTime = created,
                     LastAccessTime=created, LastWriteTime=created, Length=(long)fil.size
                  });
               }
               }
               catch( Exception ) {
               }
            }
            }

            GC.KeepAlive(this);
            return(DokanResult.Success);
        }

        public override NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, IDokanFileInfo info)
        {
            volumeLabel = Localizer.LocalizeString("msg0637");
            fileSystemName = "DD virtual disk";

            GC.KeepAlive(this);
            return( base.GetVolumeInformation(out volumeLabel, out features, out fileSystemName, out maximumComponentLength, info) );
        }

        public override NtStatus Mounted(string mountPoint, IDokanFileInfo info)
        {
         // Explorer is opened on Mounter's session mount path, not on the mountPoint argument.
         string mp = Mounter.shared.sessionMountPath;
         string args = "/open, "+mp;
         System.Diagnostics.Process.Start("explorer.exe",args);

         // The completion callback runs on a new thread, so this Dokan callback returns without
         // waiting for it.
         if ( Mounter.shared.sessionMountCompleteCallback != null ) {
            new System.Threading.Thread(Mounter.shared._mountSessionComplete).Start();
         }

         GC.KeepAlive(this);
         var a = new object[]{};
         return Trace2(nameof(Mounted), null, info, DokanResult.Success,a);
        }

        public override NtStatus Unmounted(IDokanFileInfo info)
        {
           var r = default(NtStatus);
           lock(this) {
               try {
                  if ( _mountPath.Length > 1 ) { // just to be safe
                     System.IO.Directory.Delete(_mountPath);
                  }
               }
               catch( Exception ) {
               }
               // Clearing the path lets a later mount() start again. No remount is scheduled here.
               _mountPath = null;
            var a = new object[]{};
            r = Trace2(nameof(Unmounted), null, info, DokanResult.Success, a);
           }
           return(r);
        }
    }
}
