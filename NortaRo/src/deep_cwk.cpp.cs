/*
 * Declares DeepCWK with an fLocation pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepCWK : DeepAbstract
	{
		private unsafe byte* fLocation;

		public DeepCWK(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
