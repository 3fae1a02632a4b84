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
        else if (searchCER && isCertificate(new CarveView(this, nblock, buffer, size), (ulong)inner, (ulong)inner + length))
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

    /// <summary>
    /// An X.509 certificate: the outer SEQUENCE holds exactly the TBSCertificate SEQUENCE (which
    /// opens with the [0] version 1 to 3, the serial INTEGER and the signature's algorithm), the
    /// signature AlgorithmIdentifier and the signature BIT STRING, which ends where the outer
    /// SEQUENCE (its content from inner) does.
    /// </summary>
    private static bool isCertificate(CarveView v, ulong inner, ulong end)
    {
        if (!derHeader(v, inner, 0x30U, true, out ulong tbs, out ulong tbsLength) || tbs + tbsLength >= end)
        {
            return false;
        }
        byte[] head = new byte[5];
        if (!v.read(tbs, head, 5) || head[0] != 0xA0 || head[1] != 3 || head[2] != 2 || head[3] != 1 || head[4] > 2)
        {
            return false;
        }
        if (!derHeader(v, tbs + 5UL, 0x02U, false, out ulong serial, out ulong serialLength) || serialLength == 0UL || serialLength > 32UL)
        {
            return false;
        }
        if (!derHeader(v, serial + serialLength, 0x30U, false, out ulong algorithm, out ulong algorithmLength) || algorithm + algorithmLength > tbs + tbsLength)
        {
            return false;
        }
        if (!derHeader(v, tbs + tbsLength, 0x30U, false, out ulong signatureAlgorithm, out ulong signatureAlgorithmLength))
        {
            return false;
        }
        return derHeader(v, signatureAlgorithm + signatureAlgorithmLength, 0x03U, false, out ulong signature, out ulong signatureLength) && signature + signatureLength == end;
    }

    /// <summary>A DER tag and its length (short form, or minimal long form of up to 3 bytes): where the content starts and its length.</summary>
    private static bool derHeader(CarveView v, ulong at, uint tag, bool longForm, out ulong content, out ulong length)
    {
        content = 0UL;
        length = 0UL;
        if (!v.u8(at, out uint t) || t != tag || !v.u8(at + 1UL, out uint first))
        {
            return false;
        }
        if (first < 0x80U)
        {
            content = at + 2UL;
            length = first;
            return !longForm;
        }
        int n = (int)(first & 0x7FU);
        if (n == 0 || n > 3)
        {
            return false;
        }
        for (int i = 0; i < n; i++)
        {
            if (!v.u8(at + 2UL + (ulong)i, out uint b) || i == 0 && b == 0U)
            {
                return false;
            }
            length = length << 8 | b;
        }
        content = at + 2UL + (ulong)n;
        return length >= 0x80UL;
    }
}
