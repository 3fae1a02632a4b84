/*
 * Adds only a public byte pointer, fLocation, to the base entry.
 */
namespace NortaRo;

internal class DeepOLK15Message : DeepAbstract
{
	public unsafe byte* fLocation;

	public DeepOLK15Message(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
