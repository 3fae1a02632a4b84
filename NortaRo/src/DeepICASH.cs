/*
 * A scan type that only forwards scanner and block to the base class.
 */
using NortaRo.API;
using directory = NortaRo.API.directory;
using static NortaRo.Strings;
using static NortaRo.Labeling;
using static Module1;
using static NortaRo.DC;
using static NortaRo.MyPaths;
using static NortaRo.Settings;
using static NortaRo.Miscellaneous;
using static NortaRo.DDUtils;
using static NortaRo.API.Recover;
using static NortaRo.DiskExplorer;
using static NortaRo.P2Tools;

namespace NortaRo
{
	/// <summary>
	/// The class is not partial, so this is all of it: it adds no fields or overrides to the base
	/// behaviour.
	/// </summary>
	internal class DeepICASH : DeepAbstract
	{
		public DeepICASH(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
