/*
 * Adds only a private raw location pointer to the DeepAbstract state.
 */
namespace NortaRo;

internal partial class DeepPGD : DeepAbstract
{
	private unsafe byte* fLocation;

	public DeepPGD(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
