/*
 * Declares a DeepAbstract subtype whose constructor forwards scanner and block unchanged.
 */
namespace NortaRo
{
    partial class DeepRDB : DeepAbstract
    {
        public DeepRDB(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }
    }
}
