/*
 * A scan type with four search switches, four matching is flags and a public raw pointer,
 * fLocation. The constructor only forwards to the base class and sets nothing itself.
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
	internal unsafe partial class DeepGPX : DeepAbstract
	{
		public byte* fLocation;

        public bool searchGPX;

        public bool searchGP3;

        public bool searchGP4;

        public bool searchGP5;

        /// <summary>
        /// These flags start false because the constructor leaves them untouched.
        /// </summary>
        public bool isGPX;

        public bool isGP3;

        public bool isGP4;

        public bool isGP5;

        public DeepGPX(DeepScanner scanner, ulong block) : base(scanner, block)
		{
		}
	}
}
