/*
 * Declares DeepBLEND with an fLocation pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepBLEND : DeepAbstract
	{
		private unsafe byte* fLocation;

		public DeepBLEND(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
