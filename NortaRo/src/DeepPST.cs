/*
 * Only passes the scanner and start block to the DeepAbstract base.
 */
namespace NortaRo;

internal partial class DeepPST : DeepAbstract
{
	public DeepPST(DeepScanner scanner, ulong block)
		: base(scanner, block)
	{
	}
}
