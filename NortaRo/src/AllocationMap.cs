/*
 * Holds allocation fragments keyed by ulong and a native pointer in lastBlockNumbers, which
 * Dispose and OnDispose both release through ReleaseLastBlockNumbers.
 */
using std;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NortaRo
{
    public class AllocationMap : IDisposable
    {
        public unsafe gn* lastBlockNumbers;

        public readonly Dictionary<ulong, AllocationFragment> fragments;

        private void OnDispose()
        {
            ReleaseLastBlockNumbers();
        }

		/// <summary>
		/// The pointer is set to null after it is passed to Module1.kfv and Module1.delete, so a
		/// second release does nothing.
		/// </summary>
		private unsafe void ReleaseLastBlockNumbers()
        {
			gn* mem;
			gn* ms = lastBlockNumbers;
			if (ms != null)
			{
				mem = ms;
				Module1.kfv((gq*)mem, (gr*)mem);
				Module1.delete(mem, 16);
				lastBlockNumbers = null;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
			ReleaseLastBlockNumbers();
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
    }
}
