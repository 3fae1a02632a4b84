/*
 * Pairs a starting block number with a block count, both unsigned 64-bit values.
 */
namespace NortaRo
{
    internal struct FileRun {
        public ulong startBlock;
        public ulong blockCount;
    }

}
