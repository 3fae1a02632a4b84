/*
 * Adds only a public raw location pointer to the DeepAbstract state.
 */
namespace NortaRo;

internal partial class DeepPSAFE3 : DeepAbstract
{
	public unsafe byte* fLocation;

	public DeepPSAFE3(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
