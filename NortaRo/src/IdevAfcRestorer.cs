/*
 * Holds a device handle, a bundle id, a native connection pointer and a copy descriptor. Dispose,
 * the finalizer and release all end in nax, and Dispose suppresses finalization so a disposed
 * object is not finalized again.
 */
using System;
using System.Windows.Forms;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class IdevAfcRestorer : AbstractRestorer, IDisposable
    {
        IdevDeviceHandle m_device;
        string m_bundleId;
        unsafe void* m_afcConn;
        ulong m_copyFd;

        #region Interface IDisposable
        protected virtual void Dispose(Boolean disposing)
        {
            nax();
        }

        void release()
        {
            nax();
        }
        #endregion

        ~IdevAfcRestorer()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
