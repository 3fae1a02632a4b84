/*
 * A scan type whose constructor only forwards scanner and block to the base.
 */
using NortaRo.API;

namespace NortaRo
{
	internal partial class DeepKeychain : DeepAbstract
	{
		public DeepKeychain(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}

}
