namespace NortaRo
{
	/// <summary>
	/// Probe for this format, built on a scanner and its starting block.
	/// </summary>
	partial class DeepTEXTCLIPPING: DeepAbstract
	{
		/// Constructor
		///
		/// <parm n="scanner">Scanner doing the work
		/// <\parm>
		/// <parm n="block">Starting block.
		/// <\parm>
		public DeepTEXTCLIPPING (DeepScanner scanner, ulong block) : base (scanner, block)
		{
		}

	}
}
