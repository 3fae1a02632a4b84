/*
 * A DeepAbstract scanner that passes scanner and block to its base.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace NortaRo
{
    internal partial class DeepGSM : DeepAbstract
    {
        public DeepGSM(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
