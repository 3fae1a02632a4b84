/*
 * DeepAbstract subtype whose constructor passes scanner and block straight to the base.
 */
namespace NortaRo
{
    class DeepRNS : DeepAbstract
    {
        private unsafe byte* fLocation;

        public DeepRNS(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
