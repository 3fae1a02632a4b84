namespace NortaRo
{
    /// <summary>
    /// Probe for this format, built on a scanner and its starting block.
    /// </summary>
    class DeepVWX: DeepAbstract
    {
        
        /// Constructor
        ///
        /// <parm n="scanner">Scanner doing the work
        /// <\parm>
        /// <parm n="block">Starting block.
        /// <\parm>
        public DeepVWX (DeepScanner scanner, ulong block) : base (scanner, block)
        {
        }

        
    }
}
