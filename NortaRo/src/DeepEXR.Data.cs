using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// Head of an OpenEXR scan-line chunk: the first line's y and the byte size of the pixel data
    /// that follows, then the first data byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct scan_line_block_t
    {
        public int y;
        public int pixelDataSize;
        public byte firstDataByte;
    }

    /// <summary>
    /// Head of an OpenEXR tile chunk: tile and level coordinates and the pixel data size, then
    /// the first data byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct tile_block_t
    {
        public int tileX;
        public int tileY;
        public int levelX;
        public int levelY;
        public int pixelDataSize;
        public byte firstDataByte;
    }

    /// <summary>
    /// Head of an OpenEXR deep scan-line chunk: y, the packed offset table size, the packed sample
    /// data size and the unpacked sample data size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct deep_scan_line_t
    {
        public int y;
        public ulong packedOffsetTableSize;
        public ulong packedSampleDataSize;
        public ulong unpackedSampleDataSize;
    }
}
