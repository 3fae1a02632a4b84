/*
 * Declares DeepDPDOC with a private fLocation pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal class DeepDPDOC : DeepAbstract
	{
		private unsafe byte* fLocation;

		public DeepDPDOC(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
