using System;
using System.IO;

namespace NortaRo
{
    public sealed class VpdiAssembler
    {
        Stream m_back;
        int m_state;
        UInt64 m_column;

        public VpdiAssembler(Stream stream)
        {
            m_back = stream;
        }

        public void Flush() { }

        public void WriteEndParam()
        {
            m_state = 0;
        }

        unsafe void StoreDirectly(UInt64 length, SByte* data)
        {
            if (length == 0UL) return;

            // The cast to int caps a single write at int.MaxValue bytes.
            m_back.Write(new ReadOnlySpan<Byte>(data, (int)length));
            GC.KeepAlive(this);
        }
    }
}
