using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// Mounts the current session's results (MountSession, a visible read-only drive) and the
    /// hidden preview volume (MountPreview) through Dokan, and tells the host when the session
    /// drive is mounted or unmounted.
    /// </summary>
    public class Mounter
    {
        private static readonly object _sharedLock = new object();
        private static Mounter _shared;
        private static bool? _dokanInstalled;

        private MountSession _session;
        private MountPreview _preview;

        /// <summary>
        /// The date shown for folders, and for files that have none; reset when a new session
        /// starts.
        /// </summary>
        public DateTime modificationDate = DateTime.Now;

        /// <summary>
        /// Called on its own thread once the session drive is mounted.
        /// </summary>
        public RawCallback sessionMountCompleteCallback;

        /// <summary>
        /// Called when the session drive is unmounted.
        /// </summary>
        public RawCallback sessionUnmountedCallback;

        public static Mounter shared
        {
            get
            {
                lock (_sharedLock)
                {
                    if (_shared == null)
                    {
                        _shared = new Mounter();
                    }
                    return _shared;
                }
            }
        }

        /// <summary>
        /// True when the Dokan driver's library (dokan2.dll) can be loaded.
        /// </summary>
        public static bool isDokanInstalled
        {
            get
            {
                lock (_sharedLock)
                {
                    if (_dokanInstalled == null)
                    {
                        bool ok = false;
                        if (OperatingSystem.IsWindows() && NativeLibrary.TryLoad("dokan2.dll", out IntPtr h))
                        {
                            NativeLibrary.Free(h);
                            ok = true;
                        }
                        _dokanInstalled = ok;
                    }
                    return _dokanInstalled.Value;
                }
            }
        }

        /// <summary>
        /// Where the session drive is mounted ("X:\" or a folder), or null when it is not.
        /// </summary>
        public string sessionMountPath
        {
            get
            {
                return _session?.mountPath;
            }
        }

        /// <summary>
        /// Where the preview volume is mounted, or null.
        /// </summary>
        public string previewMountPath
        {
            get
            {
                return _preview?.mountPath;
            }
        }

        public void mountSession()
        {
            MountSession s;
            lock (this)
            {
                if (_session == null)
                {
                    _session = new MountSession();
                }
                s = _session;
            }
            s.mount();
        }

        public void unmountSession()
        {
            MountSession s = _session;
            if (s != null)
            {
                s.unmount();
            }
        }

        public void mountPreview()
        {
            MountPreview p;
            lock (this)
            {
                if (_preview == null)
                {
                    _preview = new MountPreview();
                }
                p = _preview;
            }
            p.mount();
        }

        public void unmountPreview()
        {
            MountPreview p = _preview;
            if (p != null)
            {
                p.unmount();
            }
        }

        /// <summary>
        /// Puts a found file on the preview volume and returns its path there, or null when the
        /// preview volume is not mounted.
        /// </summary>
        public string previewPathFor(AbstractFile file)
        {
            MountPreview p = _preview;
            return p?.addFile(file);
        }

        internal void _mountSessionComplete()
        {
            RawCallback cb = sessionMountCompleteCallback;
            if (cb != null)
            {
                cb();
            }
        }

        internal void _notifySessionUnmount()
        {
            RawCallback cb = sessionUnmountedCallback;
            if (cb != null)
            {
                cb();
            }
        }

        /// <summary>
        /// Tells the shell that the folder at path on the session drive changed, so that an open
        /// window lists the files again.
        /// </summary>
        public void notifyChange(string path)
        {
            MountSession s = _session;
            if (s == null || path == null)
            {
                return;
            }
            try
            {
                s.notifyUpdate(path);
            }
            catch (Exception e)
            {
                Logger.Trace("Mounter.notifyChange: {0}", e.Message);
            }
        }
    }
}
