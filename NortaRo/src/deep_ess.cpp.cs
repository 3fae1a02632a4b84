/*
 * Declares DeepESS with a private fLocation pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepESS : DeepAbstract
	{
		private unsafe byte* fLocation;

		public DeepESS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
