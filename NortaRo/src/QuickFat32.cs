/*
 * Holds a file system, an image pointer, and a partition offset and length.
 */
namespace NortaRo
{
    class QuickFat32
    {
        public AbstractFileSystem afs;
        public unsafe TSK_IMG_INFO* m_tskImg;

        public ulong m_partOffset, m_partLength;

        public QuickFat32 ()
        {
        }

    }
}
