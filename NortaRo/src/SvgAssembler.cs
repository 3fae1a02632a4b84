/*
 * Wraps the stream given at construction and copies byte runs from unmanaged memory into it,
 * writing nothing for a zero length.
 */
using System;
using System.IO;
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace NortaRo;

public sealed unsafe class SvgAssembler
{
    private Stream m_back;
    private int m_state;

    public SvgAssembler(Stream stream) {
        m_back = stream;
        m_state = 0;
    }

    public void Flush() {
    }

    private void StoreStrongly(ulong length, sbyte* data) {
        if (length != 0) {
            ReadOnlySpan<byte> span = new(data, (int) length);
            m_back.Write(span);
            GC.KeepAlive(this);
        }
    }
}
