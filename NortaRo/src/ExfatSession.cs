/*
 * Holds pointers to a native exFAT index and layout, and hands them out raw through center() and
 * layout(). Disposing releases the index through the session helper and keeps whatever pointer
 * that helper returns.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NortaRo
{
    internal class ExfatSession: IDisposable
    {
        private unsafe _exfat_index_t_* m_center;
        private unsafe _exfat_layout_t_* m_layout;

        #pragma warning disable 
        private void close()
        {
            this.closeSafely();
        }

        private unsafe void closeSafely()
        {
            m_center = GlobalMembers.disownSafely__exfat_session(m_center);
            // Keeps the instance reachable until the native release call has finished.
            GC.KeepAlive(this);
            return;
        }
        #pragma warning restore
        public unsafe _exfat_index_t_* center()
        {
            return m_center;
        }

        public unsafe _exfat_layout_t_* layout()
        {
            return m_layout;
        }


        #region IDisposable Support
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            this.closeSafely();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
