/*
 * Declares DeepDMG with a public koly pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepDMG : DeepAbstract
	{
		public unsafe byte* koly;

		public DeepDMG(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
