/*
 * Keeps a bit-per-sector map in 16-byte-aligned native memory. setSectors marks a run of sectors,
 * and testSectRange asks whether any sector in a run is marked.
 */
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
		byte* buffer = bitMap;
		if (buffer != null)
		{
			Module1._aligned_free(buffer);
			bitMap = null;
		}
		buffer = mapBuffer;
		if (buffer != null)
		{
			Module1._aligned_free(buffer);
			mapBuffer = null;
		}
	}
	public unsafe void initMap(ulong sectCount)
	{
	// Rounds up to whole bytes: 10 sectors give 16 bits, which is 2 bytes.
	ulong bitCount = (sectCount + 7 >> 3) * 8;
		mapBufferSize = bitCount;
		mapBuffer = (byte*)Module1._aligned_malloc(bitCount >> 3, 16uL);
		clearMap();
	}
	[return: MarshalAs(UnmanagedType.U1)]
	public bool setSectors(ulong sect, ulong sectCount)
	{
	if (sectCount != 0L)
	{
		do
		{
			// Adding ulong.MaxValue wraps, so it subtracts one. The loop marks sectCount
			// consecutive sectors starting at sect.
			sectCount += ulong.MaxValue;
			ulong current = sect;
			sect++;
			setSect(current);
		}
		while (sectCount != 0L);
	}
	return true;
}
[return: MarshalAs(UnmanagedType.U1)]
public bool testSectRange(ulong sect, ulong range)
{
	ulong offset = 0uL;
	// Returns true as soon as one sector in the range is set. A zero range returns false.
	if (0uL < range)
	{
		while (!testSect(offset + sect))
		{
			offset = checked(offset + 1);
			if (offset >= range)
			{
				return false;
			}
		}
		return true;
	}
	return false;
}
protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
{
	// With disposing false the native buffers are not freed.
	if (disposing)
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
