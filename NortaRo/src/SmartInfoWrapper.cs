/*
 * Wraps a native SmartInfo object, reached through the smart pointer, and exposes its drive health
 * readings as managed values. Each reading takes _smartLock, reads smart again, and calls the
 * matching SmartInfo function only when the pointer is non-null. Otherwise it returns a default of
 * 0, false or SmartStatus.Unknown. unmap, reached through Dispose, destructs and frees the native
 * object under the same lock and then sets smart to null, so a reading on another thread sees
 * either a live pointer or null. The finalizer path frees the object without taking the lock. The
 * constructor shown here leaves smart null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using msclr;
using NortaRo;

namespace NortaRo
{
    public partial class SmartInfoWrapper : IDisposable
    {
        /// <summary>
        /// Native object owned by this wrapper; null means there is no object or it has already
        /// been freed, and readers check it while holding _smartLock.
        /// </summary>
        internal unsafe SmartInfo* smart;
        internal readonly object _smartLock = new object();
        /// <summary>
        /// Destructs and frees the native object, then nulls smart so a second call or a later
        /// reading finds nothing to use; holding the lock keeps a concurrent reading from using the
        /// pointer while it is being freed.
        /// </summary>
        internal unsafe void unmap()
        {
            object smartLock = _smartLock;
            lock (smartLock)
            {
                if (smart != null)
                {
                    SmartInfo* ptr = smart;
                    SmartInfo.Destruct(ptr);
                    Module1.delete(ptr, 224UL);
                    smart = null;
                }
            }
        }
        public unsafe SmartInfoWrapper()
        {
        }

        /// <summary>
        /// Dispose(true) takes the locked path through OnDispose and unmap; false comes from
        /// finalization and takes OnFinalize, which does the same release without locking.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                OnDispose();
                return;
            }
            OnFinalize();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsCapable()
        {
            // This unlocked null check is only a fast exit; the pointer is read again under the
            // lock because unmap may clear it in between.
            if (smart == null)
            {
                return false;
            }
            bool result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = false;
                }
                else
                {
                    result = SmartInfo.CapabilityExists(ptr);
                }
            }
            // GC.KeepAlive keeps this wrapper reachable, so its finalizer cannot free smart before
            // the native call above has returned.
            GC.KeepAlive(this);
            return result;
        }

        private void OnDispose()
        {
            unmap();
        }

        public unsafe SmartStatus status()
        {
            if (smart == null)
            {
                return SmartStatus.Unknown;
            }
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr != null)
                {
                    // Maps the native disk status onto SmartStatus; any other value falls out of
                    // the switch and ends as Unknown, as does a pointer that was nulled after the
                    // first check.
                    switch (SmartInfo.GetStatus(ptr))
                    {
                        case CAtaSmart.DISK_STATUS.GOOD:
                            return SmartStatus.Good;
                        case CAtaSmart.DISK_STATUS.CAUTION:
                            return SmartStatus.Caution;
                        case CAtaSmart.DISK_STATUS.BAD:
                            return SmartStatus.Bad;
                    }
                }
            }
            GC.KeepAlive(this);
            return SmartStatus.Unknown;
        }

        /// <summary>
        /// Finalizer-side release that mirrors unmap but does not take _smartLock.
        /// </summary>
        private unsafe void OnFinalize()
        {
            SmartInfo* ptr = smart;
            if (ptr != null)
            {
                SmartInfo* ptr2 = ptr;
                SmartInfo.Destruct(ptr2);
                Module1.delete(ptr2, 224UL);
                smart = null;
            }
        }

        public unsafe SmartStatus temperatureStatus()
        {
            if (smart == null)
            {
                return SmartStatus.Unknown;
            }
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr != null)
                {
                    // Same mapping as status(), applied to the temperature rating; values that
                    // match no case end as Unknown.
                    switch (SmartInfo.GetTemperatureStatus(ptr))
                    {
                        case SmartInfo.SMART_TEMPERATURE_STATUS.Good:
                            return SmartStatus.Good;
                        case SmartInfo.SMART_TEMPERATURE_STATUS.Caution:
                            return SmartStatus.Caution;
                        case SmartInfo.SMART_TEMPERATURE_STATUS.Bad:
                            return SmartStatus.Bad;
                    }
                }
            }
            GC.KeepAlive(this);
            return SmartStatus.Unknown;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool refresh()
        {
            // IsCapable takes and releases the lock itself, so the pointer is checked again after
            // relocking; false means nothing was refreshed, and true means Refresh was called.
            if (!IsCapable())
            {
                return false;
            }
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    return false;
                }
                SmartInfo.Refresh(ptr);
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// This and the readings below return 0 when smart is null, and callers cannot tell that
        /// apart from a real zero reading.
        /// </summary>
        public unsafe int ssdHealthLevel()
        {
            int result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0;
                }
                else
                {
                    result = SmartInfo.GetSSDHealthPercent(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int ssdHealthStatus()
        {
            int result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0;
                }
                else
                {
                    result = (int)SmartInfo.GetSSDHealthStatus(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int diskTemperature()
        {
            int result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0;
                }
                else
                {
                    result = SmartInfo.GetDiskTemperature(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int diskUptime()
        {
            int result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0;
                }
                else
                {
                    result = SmartInfo.GetDiskUptime(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }
        public unsafe int diskPowerCycles()
        {
            int result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0;
                }
                else
                {
                    result = SmartInfo.GetDiskPowerCycles(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Host read and write counters come back as long, unlike the int readings above.
        /// </summary>
        public unsafe long diskHostReads()
        {
            long result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0L;
                }
                else
                {
                    result = SmartInfo.GetDiskhostReads(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }

        public unsafe long diskHostWrites()
        {
            long result;
            lock (_smartLock)
            {
                SmartInfo* ptr = smart;
                if (ptr == null)
                {
                    result = 0L;
                }
                else
                {
                    result = SmartInfo.GetDiskhostWrites(ptr);
                }
            }
            GC.KeepAlive(this);
            return result;
        }
        /// <summary>
        /// Releases the native object through Dispose(true) and unmap, then suppresses finalization
        /// so OnFinalize does not run afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Static constructor that sets wrappers to null before the type is first used.
        /// </summary>
        static SmartInfoWrapper()
        {
            wrappers = null;
        }
    }
}
