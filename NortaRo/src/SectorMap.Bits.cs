using System.Runtime.InteropServices;

/// <summary>
/// One bit per entry (a cluster for the camera scan): set when the entry is taken.
/// </summary>
internal partial class SectorMap
{
	public unsafe void setSect(ulong sect)
	{
		if (mapBuffer == null || sect >= mapBufferSize)
		{
			return;
		}
		mapBuffer[sect >> 3] |= (byte)(1 << (int)(sect & 7));
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public unsafe bool testSect(ulong sect)
	{
		if (mapBuffer == null || sect >= mapBufferSize)
		{
			return false;
		}
		return (mapBuffer[sect >> 3] & (byte)(1 << (int)(sect & 7))) != 0;
	}

	public unsafe void clearMap()
	{
		if (mapBuffer != null)
		{
			System.Runtime.CompilerServices.Unsafe.InitBlockUnaligned(mapBuffer, 0, (uint)(mapBufferSize >> 3));
		}
	}
}
