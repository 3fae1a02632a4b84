/*
 * Two disposable holders of native pointers. IdevKeysClosure frees its keychain item list.
 * IdevNoteClosure frees its account list. Each call to iup or ivh is followed by delete with size
 * 24. Both disposal paths run the same ReleaseNative, and each pointer is set to null afterwards,
 * so a second Dispose frees nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace NortaRo;

public sealed class IdevKeysClosure : IDisposable
{
	public unsafe std.afv* keychainItems;

	private void ReleaseManaged()
	{
		ReleaseNative();
	}

	private unsafe void ReleaseNative()
	{
		std.afv* items = keychainItems;
		if (items != null)
		{
			Module1.iup(items);
			Module1.delete(items, 24uL);
		}
		keychainItems = null;
	}

	protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseNative();
			return;
		}
		ReleaseNative();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}

internal sealed class IdevNoteClosure : IDisposable
{
	public unsafe std.afw* accounts;

	public int processed;

	public int reconstructed;

	/// <summary>
	/// Only the account list is freed by this closure. The keychain pointers are just cleared, so
	/// this closure never frees them.
	/// </summary>
	public unsafe std.afv* keychainItems;

	public unsafe backup.keychain.KeychainItem* cachedKeychainItem;

	public int ix;

	/// <summary>
	/// All pointers start null and the counters start at zero, so disposing a closure that was
	/// never filled frees nothing.
	/// </summary>
	public unsafe IdevNoteClosure()
	{
		accounts = null;
		processed = 0;
		reconstructed = 0;
		keychainItems = null;
		cachedKeychainItem = null;
		ix = 0;
	}

	private void ReleaseManaged()
	{
		ReleaseNative();
	}

	private unsafe void ReleaseNative()
	{
		std.afw* accountList = accounts;
		if (accountList != null)
		{
			Module1.ivh(accountList);
			Module1.delete(accountList, 24uL);
		}
		accounts = null;
		keychainItems = null;
		cachedKeychainItem = null;
	}

	protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			ReleaseNative();
			return;
		}
		ReleaseNative();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
		GC.KeepAlive(this);
	}
}
