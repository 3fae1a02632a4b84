/*
 * Declares DeepAU, whose constructor only hands the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepAU : DeepAbstract
	{
		public DeepAU(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
