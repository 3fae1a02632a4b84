/*
 * Reports a block as a match when ScanBytes, given its starting byte and length, returns non-null.
 */
namespace NortaRo;

internal class DeepNtfsPartition : DeepAbstract
{
	public int m_detected;

	public DeepNtfsPartition(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
		m_detected = 0;
	}

	public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
	{
		return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
	}
}
