/*
 * Service sets its event handle field and runs InitService on construction. DoneService and
 * Dispose both close and shut down the process-wide realm and then clear it, so a later call on
 * any instance finds null and does nothing.
 */
using System;
using System.Runtime.InteropServices;
using NortaRo;

namespace NortaRo
{
    partial class Service : IDisposable
    {

        protected unsafe void* rvEvent;


        public unsafe Service()
        {
            rvEvent = (void*)(-1);
            InitService();
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool DoneService()
        {
            if (GlobalMembers.realm != null)
            {
                // The realm is static, so ending it here ends it for every Service instance; close
                // runs before shutdown.
                GlobalMembers.close__ddfore_realm(GlobalMembers.realm);
                GlobalMembers.shutdown__ddfore_realm(GlobalMembers.realm);
            }
            GlobalMembers.realm = null;
            return true;
        }
        #pragma warning disable
        private void DisposeRealm()
        {
            DIsposeBase();
        }

        private unsafe void DIsposeBase()
        {
            if (GlobalMembers.realm != null)
            {
                GlobalMembers.close__ddfore_realm(GlobalMembers.realm);
                GlobalMembers.shutdown__ddfore_realm(GlobalMembers.realm);
            }
            GlobalMembers.realm = null;
        }
        #pragma warning restore
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            DIsposeBase();
        }

        #region IDisposable Support
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
