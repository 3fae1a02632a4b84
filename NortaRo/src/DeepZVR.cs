namespace NortaRo
{
    /// <summary>
    /// Probe for this format, with a public raw data pointer.
    /// </summary>
    class DeepZVR: DeepAbstract
    {
        public unsafe byte* fLocation;

       
		/// Constructor
		///
		/// <parm n="scanner">Scanner doing the work
		/// <\parm>
		/// <parm n="block">Starting block.
		/// <\parm>
        public DeepZVR (DeepScanner scanner, ulong block) : base (scanner, block)
		{
		}

    }
}
