/*
 * Owns an optional file handle and closes it on Dispose(true); Dispose(false) leaves the handle
 * alone.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NortaRo;

internal class DDHLinkRestorer : AbstractRestorer, IDisposable
{
	private SafeFileHandle m_handle;

	private AbstractFile m_lastAF;

	private void ReleaseHandle()
	{
		// A null handle is skipped, so disposing before any handle was set does nothing.
		var handle = m_handle;
		if (handle != null)
		{
			handle.Dispose();
		}
		GC.KeepAlive(this);
	}

	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseHandle();
		}
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}
