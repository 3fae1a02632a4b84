using System;
using System.IO;
using DokanNet;
using DokanNet.Logging;

namespace NortaRo
{
    /// <summary>
    /// The DokanNet 2.x side of MountDokany: a mount is a DokanInstance built over this object,
    /// and a mount point is removed through the Dokan object that mounted it. Reading a found
    /// file goes through the restorer of the file's scan.
    /// </summary>
    internal partial class MountDokany
    {
        private Dokan _dokan;
        private DokanInstance _instance;

        /// <summary>
        /// Mounts this file system at mountPath and blocks until it is unmounted.
        /// </summary>
        internal void dokanMount(string mountPath, DokanOptions options, ILogger logger)
        {
            using Dokan dokan = new Dokan(logger);
            DokanInstanceBuilder builder = new DokanInstanceBuilder(dokan)
                .ConfigureLogger(() => logger)
                .ConfigureOptions(o =>
                {
                    o.Options = options;
                    o.MountPoint = mountPath;
                });
            using DokanInstance instance = builder.Build(this);
            lock (this)
            {
                _dokan = dokan;
                _instance = instance;
            }
            try
            {
                instance.WaitForFileSystemClosed(uint.MaxValue);
            }
            finally
            {
                lock (this)
                {
                    _instance = null;
                    _dokan = null;
                }
            }
        }

        internal void removeMountPoint(string mountPath)
        {
            Dokan dokan;
            lock (this)
            {
                dokan = _dokan;
            }
            if (dokan == null)
            {
                throw new InvalidOperationException("not mounted");
            }
            // A bare drive letter is given as "X"; Dokan wants "X:\".
            if (mountPath.Length == 1)
            {
                mountPath += @":\";
            }
            dokan.RemoveMountPoint(mountPath);
        }

        /// <summary>
        /// Tells the shell that the folder at path (a path inside the mount) changed.
        /// </summary>
        internal void notifyUpdate(string path)
        {
            DokanInstance instance;
            lock (this)
            {
                instance = _instance;
            }
            if (instance != null)
            {
                Dokan.Notify.Update(instance, path);
            }
        }

        internal NtStatus Trace2(string method, string fileName, IDokanFileInfo info, NtStatus result, params object[] parameters)
        {
            if (Logger.IsVerbose)
            {
                string extra = (parameters != null && parameters.Length > 0) ? ", " + string.Join(", ", Array.ConvertAll(parameters, p => _f(p))) : "";
                Logger.Trace("{0}: {1}('{2}'{3}) -> {4}", GetType().Name, method, fileName, extra, result);
            }
            return result;
        }

        /// <summary>
        /// Reads a found file's data for ReadFile: the bytes of file at offset into buffer.
        /// </summary>
        internal NtStatus readFileData(string fileName, AbstractFile file, byte[] buffer, out int bytesRead, long offset, IDokanFileInfo info)
        {
            bytesRead = 0;
            if (file == null)
            {
                return Trace2(nameof(ReadFile), fileName, info, DokanResult.FileNotFound);
            }
            if (offset < 0)
            {
                return Trace2(nameof(ReadFile), fileName, info, DokanResult.InvalidParameter);
            }
            AbstractRestorer restorer = AbstractRestorer.of(file);
            if (restorer == null)
            {
                return Trace2(nameof(ReadFile), fileName, info, DokanResult.AccessDenied);
            }
            try
            {
                bytesRead = restorer.readFile(file, (ulong)offset, buffer, buffer.Length);
            }
            catch (IOException e)
            {
                return Trace2(nameof(ReadFile), fileName, info, DokanResult.Error, e.Message);
            }
            return Trace2(nameof(ReadFile), fileName, info, DokanResult.Success, "out " + bytesRead, offset);
        }
    }
}
