using NortaRo;

/// <summary>DER files (PKCS#12, PKCS#8, X.509): the length of their outer SEQUENCE.</summary>
internal partial class DeepPFX
{
    public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
    {
        if (size < 32 || buffer[0] != 0x30 || (buffer[1] != 0x82 && buffer[1] != 0x83))
        {
            return false;
        }
        int lengthBytes = buffer[1] & 0x7F;
        uint length = 0U;
        for (int i = 0; i < lengthBytes; i++)
        {
            length = length << 8 | buffer[2 + i];
        }
        int inner = 2 + lengthBytes;
        string ext;
        string typeName;
        if (buffer[inner] == 0x02 && buffer[inner + 1] == 0x01 && buffer[inner + 2] == 0x03 && buffer[inner + 3] == 0x30)
        {
            ext = searchPFX ? "pfx" : null;
            typeName = "PKCS12 Certificate - ";
        }
        else if (buffer[inner] == 0x02 && buffer[inner + 1] == 0x01 && buffer[inner + 2] == 0x00 && buffer[inner + 3] == 0x30)
        {
            ext = searchP8 ? "p8" : null;
            typeName = "PKCS8 Key - ";
        }
        else if (buffer[inner] == 0x30 && (buffer[inner + 1] == 0x82 || buffer[inner + 1] == 0x83) && buffer[inner + 2 + (buffer[inner + 1] & 0x7F)] == 0xA0)
        {
            ext = searchCER ? "cer" : null;
            typeName = "Certificate - ";
        }
        else
        {
            return false;
        }
        if (ext == null || length < 32U)
        {
            return false;
        }
        return CarveView.emit(this, nblock, (ulong)inner + length, ext, typeName);
    }
}
