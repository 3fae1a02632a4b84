using System;
using System.IO;

namespace NortaRo
{
    /// <summary>
    /// Resolves NTFS junctions, volume mount points and symbolic links in paths of existing files.
    /// </summary>
    internal static class JunctionPoint
    {
        /// <summary>
        /// The target of the path when it is a reparse point (junction, mount point or link);
        /// otherwise, or when the target cannot be read, the path itself.
        /// </summary>
        public static string GetMountPoint(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return path;
            }
            try
            {
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReparsePoint) == 0)
                {
                    return path;
                }
                FileSystemInfo info = (attrs & FileAttributes.Directory) != 0 ? new DirectoryInfo(path) : new FileInfo(path);
                string target = info.LinkTarget;
                if (String.IsNullOrEmpty(target))
                {
                    return path;
                }
                if (!Path.IsPathRooted(target))
                {
                    target = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", target));
                }
                return target;
            }
            catch (Exception)
            {
                return path;
            }
        }
    }
}
