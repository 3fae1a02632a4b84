/*
 * Declares DeepEMF, whose constructor only passes the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepEMF : DeepAbstract
	{
		public DeepEMF(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
