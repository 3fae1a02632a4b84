/*
 * Declares DeepExtPartition, with m_detected starting at 0.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal class DeepExtPartition : DeepAbstract
	{
		public int m_detected;
		public DeepExtPartition(DeepScanner scanner, ulong block) : base(scanner, block)
		{
			m_detected = 0;
		}

		/// <summary>
		/// The block number is scaled by the scanner's block size (3 × 512 = 1536) before ScanBytes
		/// runs; any non-null result means true.
		/// </summary>
		public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
		{
			return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
		}
	}
}
