/*
 * A DeepAbstract scanner whose only shown state is a static whitespace set, built once in the
 * static constructor.
 */
using Microsoft.VisualBasic.CompilerServices;

namespace NortaRo
{
    internal partial class DeepGED : DeepAbstract
    {
        static DeepGED()
        {
            DeepGED.whiteSpace = new char[]
            {
                '\t',
                '\v',
                '\f'
            };
        }

        public DeepGED(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }

        private static char[] whiteSpace;
    }
}
