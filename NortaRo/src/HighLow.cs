using System;
using System.IO;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.VisualBasic.CompilerServices;


namespace NortaRo;

internal unsafe class HighLow : IDisposable
{
    public HighLow(GprScanner _gprScanner)
    {
        if (clustBuf != null)
        {
            Module1._aligned_free(clustBuf);
            clustBuf = null;
        }

        gprScanner = _gprScanner;

        clustBuf = (byte*)Module1._aligned_malloc(_gprScanner.clusterCount, 16);

        uint clusterSize = gprScanner.clusterSizeSectors;
        runLen = (uint)GprScanner.GOPRO_LOW_RES_RUN_LENGTH / clusterSize;
    }

    private void FreeBuffer()
    {
        if (clustBuf != null)
        {
            Module1._aligned_free(clustBuf);
            clustBuf = null;
        }
    }

    public void __saveBuffer(string fileName)
    {
        FileStream stream = new FileStream("D:\\JobOnHdd\\Projects\\DD\\gopro_recover\\_debug_\\" + fileName, FileMode.Create);
        BinaryWriter writer = new BinaryWriter(stream);
        Module1._aligned_msize(clustBuf, 16, 0);
        ReadOnlySpan<byte> data = new ReadOnlySpan<byte>(clustBuf, (int)gprScanner.clusterCount);
        writer.Write(data);
        writer.Close();
        stream.Close();
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            FreeBuffer();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public byte* clustBuf;
    GprScanner gprScanner;
    uint runLen;

}
