/*
 * A DeepAbstract scanner built from a scanner and block, holding one raw byte pointer.
 */
namespace NortaRo
{
	internal class DeepNGRR : DeepAbstract
	{

		//
		//---------------------------------------------[public init methods]---
		//

		public DeepNGRR(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
		public unsafe byte* fLocation;
	}
}
