/*
 * Declares DeepENS, whose constructor only passes the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal class DeepENS : DeepAbstract
	{
		public DeepENS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
