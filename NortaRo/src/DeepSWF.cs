namespace NortaRo
{
    /// <summary>
    /// Probe for this format, built on a scanner and the block where its match starts.
    /// </summary>
    partial class DeepSWF: DeepAbstract
    {
        
        /// Constructor
        ///
        /// <parm n="scanner">Scanner doing the work
        /// <\parm>
        /// <parm n="block">Starting block.
        /// <\parm>
        public DeepSWF (DeepScanner scanner, ulong block) : base (scanner, block)
        {
        }

    }
}
