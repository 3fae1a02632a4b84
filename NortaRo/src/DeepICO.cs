/*
 * A scan type whose constructor only passes scanner and block on to the base class.
 */
using NortaRo.API;
using static NortaRo.Object1;
using static NortaRo.Labeling;
using static Module1;

namespace NortaRo
{
	internal partial class DeepICO : DeepAbstract
	{
		public DeepICO(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
