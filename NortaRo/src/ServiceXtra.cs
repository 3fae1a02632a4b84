/*
 * Creates a Service when an AdminAccess is constructed and holds it in DDServ until the holder is
 * disposed; ServiceXtra declares no members.
 */
using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    public class ServiceXtra
    {
    }
    /// <summary>
    /// Disposing this also disposes the Service it owns.
    /// </summary>
    class AdminAccess: IDisposable
    {
        public readonly Service DDServ;

        public AdminAccess()
        {
            DDServ = new Service();
        }

        #pragma warning disable
        public void CheckCredentials()
        {
        }

        #pragma warning restore
        #region IDisposable Support
        /// <summary>
        /// Only a call with disposing set to true disposes DDServ; with false this method does
        /// nothing, since AdminAccess holds no other state to release.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.DDServ.Dispose();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
