/*
 * Declares DeepDWG with a public fLocation pointer; its constructor only calls DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepDWG : DeepAbstract
	{
		public unsafe byte* fLocation;

		public DeepDWG(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
