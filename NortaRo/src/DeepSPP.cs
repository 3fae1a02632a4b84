/*
 * A DeepAbstract scanner that passes scanner and block to its base.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace NortaRo
{
    internal class DeepSPP : DeepAbstract
    {
        public DeepSPP(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
