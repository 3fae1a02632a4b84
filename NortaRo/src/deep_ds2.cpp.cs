/*
 * Declares DeepDS2, whose constructor only passes the scanner and block to DeepAbstract.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepDS2 : DeepAbstract
	{
		public DeepDS2(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
