/*
 * A scan type whose constructor only forwards scanner and block to the base.
 */
using NortaRo.API;
using Claunia.PropertyList;

namespace NortaRo
{
	internal partial class DeepICNS : DeepAbstract
	{
		public DeepICNS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
