/*
 * Holds the state for a BTRFS scan on top of DeepAbstract: a native scanner pointer, a partition
 * offset and a sector size. Disposal always runs mnf before the base class is disposed.
 */
using Claunia.PropertyList;
using System.Runtime.InteropServices;

namespace NortaRo
{
	internal partial class DeepBTRFS : DeepAbstract
	{
		public unsafe BtrfsDeepScanner* btrfsScanner;
		private ulong partOffset;
		private ulong sectorSize;
		private void Cleanup()
		{
			mnf();
		}
		public unsafe DeepBTRFS(DeepScanner scanner, ulong block)
			: base(scanner, block)
		{
			bool mustDispose = false;
			// If a field assignment throws before mustDispose is set, the finally block disposes
			// the base object.
			try
			{
				btrfsScanner = null;
				sectorSize = 0uL;
				partOffset = 0uL;
				mustDispose = true;
			}
			finally
			{
				if (!mustDispose)
				{
					base.Dispose(true);
				}
			}
		}
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
		{
			if (A_0)
			{
				try
				{
					mnf();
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
					mnf();
				}
				finally
				{
					base.Dispose(false);
				}
			}
		}
	}
}
