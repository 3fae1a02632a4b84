/*
 * Adds a public native pointer field fLocation; construction only forwards to DeepAbstract.
 */
using System;
using dokan;
using Claunia.PropertyList;

namespace NortaRo
{
    partial class DeepMOBI : DeepAbstract

    {

        public unsafe Byte *fLocation;

        public DeepMOBI(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
