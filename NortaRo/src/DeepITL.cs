/*
 * A scan type whose constructor only passes scanner and block to the base class.
 */
using member = NortaRo.API.member;
using static Module1;
using static NortaRo.DC;

namespace NortaRo
{
	internal partial class DeepITL : DeepAbstract
	{
		public DeepITL(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
