/*
 * A scan type whose constructor only forwards scanner and block to the base class.
 */
using NortaRo.API;

namespace NortaRo
{
	internal partial class DeepFLP : DeepAbstract
	{
		public DeepFLP(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
