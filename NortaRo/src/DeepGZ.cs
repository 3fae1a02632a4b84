/*
 * A scan type that forwards scanner and block to the base class and keeps a private raw byte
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
	internal unsafe partial class DeepGZ : DeepAbstract
	{
		private byte* fLocation;

		public DeepGZ(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
