using Claunia.PropertyList;
using System.Runtime.CompilerServices;
namespace NortaRo
{
	internal partial class DeepFCP : DeepAbstract
	{
		/// <summary>
		/// Declares DeepFCP with a private fLocation pointer; its constructor only calls
		/// DeepAbstract.
		/// </summary>
		private unsafe byte* fLocation;

		public DeepFCP(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
