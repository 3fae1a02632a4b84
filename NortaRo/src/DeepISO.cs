/*
 * A scan type whose constructor only forwards scanner and block to the base.
 */
using NortaRo.API;

namespace NortaRo
{
	internal partial class DeepISO : DeepAbstract
	{
		public DeepISO(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
