/*
 * Reports an HFS+ partition signature in a scanned buffer by whether ScanBytes returns a non-null
 * result.
 */
using NortaRo.API;

namespace NortaRo
{
	/// <summary>
	/// HFS+ partition carver; m_detected starts at zero.
	/// </summary>
	internal class DeepHfspPartition : DeepAbstract
	{
		public int m_detected;

		public DeepHfspPartition(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			m_detected = 0;
		}

		public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
		{
			// The block number is turned into a byte position in 64-bit arithmetic, for example
			// blocksize 512 and nblock 3 give 1536.
			return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
		}
	}
}
