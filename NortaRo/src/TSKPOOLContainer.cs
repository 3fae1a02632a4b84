/*
 * Owns one native pool pointer and closes it through tsk_pool_close from Dispose or the finalizer;
 * Dispose then suppresses finalization.
 */
using System;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    class TSKPOOLContainer : IDisposable
    {
        public unsafe _TSK_POOL_INFO *pool;

        ~TSKPOOLContainer()
        {            
            Dispose(false);
        }

        /// <summary>
        /// The pool pointer is cleared after closing, so calling this twice closes it once.
        /// </summary>
        private unsafe void free_struct()
        {
            // The field is cleared before the close call, so it never points at a pool that has
            // already been closed.
            _TSK_POOL_INFO *_pool = pool;
            if (_pool != null)
            {
                pool = null;
                Module1.tsk_pool_close(_pool);
            }
            GC.KeepAlive(this);
        }      

        protected virtual void Dispose(bool
        #pragma warning disable 0169
        disposing
        #pragma warning restore 0169
        )
        {
            free_struct();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
