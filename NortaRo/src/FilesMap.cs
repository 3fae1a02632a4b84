/*
 * Holds AbstractFile objects keyed by ulong and a native pointer in startBlockNumbers, which
 * Dispose and OnDispose both release through ReleaseStartBlockNumbers.
 */
using std;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NortaRo
{
    public class FilesMap : IDisposable
    {
        public unsafe gn* startBlockNumbers;

        public readonly Dictionary<ulong, AbstractFile> files;

        private void OnDispose()
        {
            ReleaseStartBlockNumbers();
        }

		/// <summary>
		/// The pointer is set to null after it is passed to Module1.kfv and Module1.delete, so
		/// later release calls do nothing.
		/// </summary>
		private unsafe void ReleaseStartBlockNumbers()
        {
			gn* mem;
			gn* ms = startBlockNumbers;
			if (ms != null)
			{
				mem = ms;
				Module1.kfv((gq*)mem, (gr*)mem);
				Module1.delete(mem, 16);
				startBlockNumbers = null;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
			ReleaseStartBlockNumbers();
		}

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
			GC.KeepAlive(this);
		}
    }
}
