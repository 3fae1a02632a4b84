using Claunia.PropertyList;
using NortaRo;

/// <summary>
/// BitLocker partition probe: finds the "-FVE-FS-" boot sectors (DeepAbstract.ScanBytes).
/// </summary>
internal class DeepBitlockerPartition : DeepAbstract
{

	public DeepBitlockerPartition(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}

	public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
	{
		return ScanBytes(0L, (ulong)scanner.blocksize * nblock, (ulong)size, buffer) != null;
	}
};
