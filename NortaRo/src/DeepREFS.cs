/*
 * Represents a ReFS deep-scan hit that owns a native ReFS scanner pointer. Dispose and the
 * finalizer free that pointer unless the shared scanner is marked corrupt.
 */
using Claunia.PropertyList;
using System.Runtime.CompilerServices;

namespace NortaRo
{
    class DeepREFS : DeepAbstract
    {
        public unsafe RefsDeepScanner* refsScanner;

        public unsafe DeepREFS(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
            refsScanner = null;

            // Partition offset and sector size start at zero until set.
            sectorSize = 0;
            partOffset = 0;
        }

        private ulong partOffset;
        private ulong sectorSize;

        ~DeepREFS()
        {
            this.Dispose(false);
        }

        protected override void Dispose(
        #pragma warning disable 0169
                    bool
        #pragma warning restore 0169
                            disposing)
        {
            if (disposing)
            {
                try
                {
                    free_struct();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    free_struct();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        private unsafe void free_struct()
        {
            bool corrupt = scanner.corrupt;
            // When the scanner is corrupt the pointer is neither freed nor cleared, so it stays
            // non-null.
            if (refsScanner != null && corrupt == false)
            {
                Module1.free_refs_deep_scanner(refsScanner);
                refsScanner = null;
            }
        }
    }
}
