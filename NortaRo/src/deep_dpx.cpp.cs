/*
 * Declares DeepDPX, whose constructor only passes the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepDPX : DeepAbstract
	{
		public DeepDPX(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
