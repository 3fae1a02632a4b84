/*
 * Adds only a private byte pointer, fLocation, to the base entry.
 */
namespace NortaRo;

internal partial class DeepOPJ : DeepAbstract
{
	private unsafe byte* fLocation;

	public DeepOPJ(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
