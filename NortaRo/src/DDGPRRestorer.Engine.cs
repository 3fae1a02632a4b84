using System;

namespace NortaRo
{
    /// <summary>
    /// Reads the files the camera scan rebuilt: their runs count in sectors of blockSize bytes
    /// from where the scanned source starts on the disk or image at devicePath, as the scan read
    /// them (the base class's run-based read).
    /// </summary>
    internal partial class DDGPRRestorer
    {
        internal DDGPRRestorer()
        {
        }

        internal DDGPRRestorer(string devicePath, ulong offset, ulong blockSize)
            : base(devicePath, offset, blockSize)
        {
        }
    }
}
