/*
 * A scan type that forwards scanner and block to the base class and declares a private raw byte
 * pointer, fLocation.
 */
using NortaRo.API;
using Claunia.PropertyList;
using static Module1;
using static NortaRo.API.Recover;
using static NortaRo.DiskExplorer;
using static NortaRo.Strings;
using static NortaRo.Settings;
using static NortaRo.DDUtils;
using static NortaRo.Labeling;

namespace NortaRo
{
	internal partial class DeepFOS : DeepAbstract
	{
		private unsafe byte* fLocation;

        public DeepFOS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
