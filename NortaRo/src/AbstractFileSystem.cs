/*
 * Wraps a native filesystem handle with scan settings such as block size, offset and recursion
 * count, and closes that handle at most once on disposal. The constructor stores the handle before
 * calling readStats. setTskFS swaps the handle without closing the previous one. stopQFind and
 * NstopQFind drive the shared tsk_stop_orphan flag.
 */
using System;
using static Module1;
using System.Runtime.InteropServices;

namespace NortaRo
{
 internal partial class AbstractFileSystem : IDisposable
 {
	internal int blockSize;
	internal ulong fsOffset;
	public int n_recurse;
	public int ff;
	private string m_devPath;
	unsafe private TSK_FS_INFO* fs_info;
	public bool isVirtual;
	public bool notMounted;
	public bool searchLive;
	public bool searchDeleted;
	internal static bool QScanNow = false;
	void dispose()
	{
		delete();
	}
	unsafe void delete()
	{
		// fs_info is cleared after closing, so calling this a second time does not pass the
		// already-closed handle to tsk_fs_close again.
		var lfs_info = fs_info;
		if (lfs_info != null)
		{
			fs_info = null;
			Module1.tsk_fs_close(lfs_info);
		}
		GC.KeepAlive(this);
	}
	unsafe public AbstractFileSystem(TSK_FS_INFO* afs_info)
	{
		n_recurse = 0;
		blockSize = 512;
		fsOffset = 0;
		notMounted = false;
		ff = 0;
		fs_info = afs_info;
		readStats();
		isVirtual = false;
	}
	unsafe public void setTskFS(TSK_FS_INFO* _fs_info)
	{
		fs_info = _fs_info;
	}
	unsafe public TSK_FS_INFO* tskFS()
	{
		return fs_info;
	}
	/// <summary>
	/// Sets tsk_stop_orphan to 1 in both branches; while QScanNow is set it polls every 100 ms with
	/// no timeout, so it returns only after another thread clears that flag.
	/// </summary>
	public void stopQFind()
	{
		if (QScanNow)
		{
			Module1.tsk_stop_orphan = 1;
			while (QScanNow)
			{
				Module1.Sleep(100);
			}
		}
		else
		{
			Module1.tsk_stop_orphan = 1;
		};
		GC.KeepAlive(this);
	}

	public void NstopQFind()
	{
		Module1.tsk_stop_orphan = 0;
	}

	/// <summary>
	/// Both branches call delete, so the native handle is closed whether or not disposing is true.
	/// </summary>
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			delete();
		}
		else
		{
			delete();
		}
	}
	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);   
	}
}
}
