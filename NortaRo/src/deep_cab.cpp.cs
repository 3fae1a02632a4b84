/*
 * Declares DeepCAB, whose constructor only passes the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepCAB : DeepAbstract
	{
		public DeepCAB(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
