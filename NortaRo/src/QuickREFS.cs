/*
 * A plain holder for a file system, disk, native image pointer and partition range; only isVirtual
 * gets an explicit default.
 */
namespace NortaRo
{
    class QuickREFS
    {
        public AbstractFileSystem afs;
        public DiskInfo disk;
        public unsafe TSK_IMG_INFO* m_tskImg;
        public ulong m_partOffset;
        public ulong m_partLength;
        public bool isVirtual;
        public QuickREFS()
        {
            isVirtual = false;
        }
    }
}
