using Claunia.PropertyList;
using NortaRo;

/// <summary>
/// BitLocker detector that adds no state or behaviour beyond DeepAbstract.
/// </summary>
internal class DeepBitlockerPartition : DeepAbstract
{

	public DeepBitlockerPartition(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
};
