namespace NortaRo
{
    /// <summary>
    /// RDB scan state that adds nothing to the base class.
    /// </summary>
    class DeepRDB : DeepAbstract
    {
        public DeepRDB(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
