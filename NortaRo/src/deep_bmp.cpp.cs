/*
 * Declares DeepBMP with image size, count, and icon and pointer flags; its constructor only calls
 * the base.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepBMP : DeepAbstract
	{
		private uint imageWidth;
		private uint imageHeight;
		private uint imageCount;
		private bool isIcon;
		private bool isPointer;

		public DeepBMP(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
