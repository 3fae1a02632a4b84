namespace NortaRo;

internal class DeepPGD : DeepAbstract
{
	private unsafe byte* fLocation;

	public DeepPGD(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
