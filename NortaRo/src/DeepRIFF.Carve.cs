using System;

namespace NortaRo
{
    /// <summary>
    /// RIFF carving: a block that starts with "RIFF", a little-endian size and a form type the
    /// carver searches is a file of size + 8 bytes.
    /// </summary>
    internal partial class DeepRIFF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != (byte)'R' || buffer[1] != (byte)'I' || buffer[2] != (byte)'F' || buffer[3] != (byte)'F')
            {
                return false;
            }
            uint riffSize = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
            if (riffSize < 12U)
            {
                return false;
            }
            string form = new string((sbyte*)buffer, 8, 4);
            string ext;
            string typeName;
            bool wav = false;
            switch (form)
            {
                case "WAVE":
                    // The first chunk must be a plausible one ("fmt ", "bext", "JUNK", "LIST"...).
                    if (!searchWAV || !isChunkId(buffer + 12))
                    {
                        return false;
                    }
                    ext = "wav";
                    typeName = "WAV Audio - ";
                    wav = true;
                    break;
                case "WEBP":
                    if (!searchWEBP)
                    {
                        return false;
                    }
                    ext = "webp";
                    typeName = "WEBP Image - ";
                    break;
                case "AVI ":
                    if (!searchAVI)
                    {
                        return false;
                    }
                    ext = "avi";
                    typeName = "AVI Video - ";
                    break;
                case "ACON":
                    if (!searchANI)
                    {
                        return false;
                    }
                    ext = "ani";
                    typeName = "ANI Cursor - ";
                    break;
                case "RMID":
                    if (!searchMID)
                    {
                        return false;
                    }
                    ext = "rmi";
                    typeName = "RIFF MIDI - ";
                    break;
                case "CDDA":
                    if (!searchCDA)
                    {
                        return false;
                    }
                    ext = "cda";
                    typeName = "CD Audio Track - ";
                    break;
                default:
                    if (searchCDR && form.StartsWith("CDR", StringComparison.Ordinal))
                    {
                        ext = "cdr";
                        typeName = "CorelDRAW - ";
                        break;
                    }
                    return false;
            }
            if (scanner.quick)
            {
                return true;
            }
            ulong fileSize = riffSize + 8UL;
            if (scanner.dataSize != 0UL && (nblock * (ulong)scanner.blocksize + fileSize > scanner.dataSize))
            {
                return false;
            }
            DeepRIFF found = new DeepRIFF(scanner, nblock);
            try
            {
                found.fileSize = fileSize;
                found.isWAV = wav;
                found.isWEBP = form == "WEBP";
                found.isAVI = form == "AVI ";
                found.isANI = form == "ACON";
                found.isMID = form == "RMID";
                found.isCDA = form == "CDDA";
                found.isCDR = ext == "cdr";
                found.insertRezFileWithExt(ext, typeName);
                if (wav && gprScanner)
                {
                    GprScanner.current?.diskOffsetWavSig.Add(scanner.dataOffset + nblock * (ulong)scanner.blocksize);
                }
            }
            finally
            {
                found.Dispose();
            }
            GC.KeepAlive(this);
            return true;
        }

        private static unsafe bool isChunkId(byte* id)
        {
            for (int i = 0; i < 4; i++)
            {
                byte b = id[i];
                if (b < 0x20 || b > 0x7E)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
