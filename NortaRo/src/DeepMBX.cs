/*
 * Adds nothing beyond passing the scanner and block to DeepAbstract.
 */
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMBX : DeepAbstract

    {
        public DeepMBX(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
