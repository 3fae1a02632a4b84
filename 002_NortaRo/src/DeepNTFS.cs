using System.Runtime.InteropServices;
using std;

namespace NortaRo;

internal partial class DeepNTFS : DeepAbstract
{
	/// <summary>
	/// Owned by this handler; starts null and is only replaced once a scan creates it.
	/// </summary>
	public unsafe NtfsDeepScanner* ntfsScanner;

	private ulong partOffset;

	private ulong sectorSize;

	private unsafe TskDiskReader* rd;

	private unsafe void finalizeNtfsScanner()
	{
		finalizeTSKDiskReader();
	}

	/// <summary>
	/// Every native pointer starts null so Dispose can run at any point without freeing an unset
	/// pointer.
	/// </summary>
	public unsafe DeepNTFS(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		bool flag = false;
		try
		{
			ntfsScanner = null;
			rd = null;
			sectorSize = 0uL;
			partOffset = 0uL;
			flag = true;
		}
		finally
		{
			// If field setup throws, the base is disposed here because the object is never handed
			// back to a caller.
			if (!flag)
			{
				base.Dispose(true);
			}
		}
	}

	/// <summary>
	/// Both paths release the disk reader first; the finally makes sure the base is disposed even
	/// if that release throws.
	/// </summary>
	protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			try
			{
				finalizeTSKDiskReader();
			}
			finally
			{
				base.Dispose(true);
			}
		}
		else
		{
			try
			{
				finalizeTSKDiskReader();
			}
			finally
			{
				base.Dispose(false);
			}
		}
	}
}
