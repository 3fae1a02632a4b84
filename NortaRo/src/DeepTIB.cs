namespace NortaRo
{
    /// <summary>
    /// Probe for this format, with a public raw data pointer.
    /// </summary>
    partial class DeepTIB: DeepAbstract
    {
        public unsafe byte* fLocation;

		/// Constructor
		///
		/// <parm n="scanner">Scanner doing the work
		/// <\parm>
		/// <parm n="block">Starting block.
		/// <\parm>
        public DeepTIB (DeepScanner scanner, ulong block) : base (scanner, block)
		{
		}

    }
}
