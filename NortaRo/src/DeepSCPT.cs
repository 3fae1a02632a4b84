namespace NortaRo
{
    /// <summary>
    /// Probe for this format, holding a raw pointer into the data it reads.
    /// </summary>
    partial class DeepSCPT: DeepAbstract
    {
        private unsafe byte* fLocation;

       
        
        /// Constructor
        ///
        /// <parm n="scanner">Scanner doing the work
        /// <\parm>
        /// <parm n="block">Starting block.
        /// <\parm>
        public DeepSCPT (DeepScanner scanner, ulong block) : base (scanner, block)
        {
        }
        
        
    }
}
