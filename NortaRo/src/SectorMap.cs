using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

internal partial class SectorMap : IDisposable
{
	private unsafe byte* mapBuffer;
	private ulong mapBufferSize;
	private unsafe byte* bitMap;
	private unsafe void ReleaseBuffers()
	{
		byte* ptr = bitMap;
		if (ptr != null)
		{
			Module1._aligned_free(ptr);
			bitMap = null;
		}
		ptr = mapBuffer;
		if (ptr != null)
		{
			Module1._aligned_free(ptr);
			mapBuffer = null;
		}
	}
	public unsafe void initMap(ulong sectCount)
	{
	// Rounds the sector count up to a multiple of 8, for example 13 becomes 16, and stores it as a
	// count of bits.
	ulong num = (sectCount + 7 >> 3) * 8;
		mapBufferSize = num;
		// Allocates one bit per sector, so 16 sectors take 2 bytes, aligned to 16.
		mapBuffer = (byte*)Module1._aligned_malloc(num >> 3, 16uL);
		clearMap();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool setSectors(ulong sect, ulong sectCount)
	{
	if (sectCount != 0L)
	{
		do
		{
			// Adding ulong.MaxValue wraps round, so this decrements sectCount by one.
			sectCount += ulong.MaxValue;
			ulong result = sect;
			sect++;
			setSect(result);
		}
		while (sectCount != 0L);
	}
	return true;
}
[return: MarshalAs(UnmanagedType.U1)]
public bool testSectRange(ulong sect, ulong range)
{
	ulong num = 0uL;
	if (0uL < range)
	{
		while (!testSect(num + sect))
		{
			// checked makes the counter throw rather than wrap on overflow.
			num = checked(num + 1);
			if (num >= range)
			{
				return false;
			}
		}
		return true;
	}
	return false;
}
/// <summary>
/// Native buffers are freed only on explicit Dispose; no finalizer path frees them.
/// </summary>
protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
{
	if (A_0)
	{
		ReleaseBuffers();
	}
}
public void Dispose()
{
	Dispose(true);
	GC.SuppressFinalize(this);
	GC.KeepAlive(this);
}
}
