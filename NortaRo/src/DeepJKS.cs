/*
 * A scan type that forwards scanner and block to the base class and exposes a public raw byte
 * pointer, fLocation, which the constructor leaves null.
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
using static NortaRo.DC;

namespace NortaRo
{
	internal unsafe partial class DeepJKS : DeepAbstract
	{
		public byte* fLocation;

        public DeepJKS(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
