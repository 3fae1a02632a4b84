using System;
using System.IO;

namespace NortaRo
{
    public sealed class CsvAssembler
    {
        Stream m_back;
        CsvBehaviour m_behaviour;
        int m_state;

        public CsvAssembler(Stream stream)
        {
            m_back = stream;
        }

        public void Flush() { }

        public CsvBehaviour Behaviour { get { return m_behaviour; } set { m_behaviour = value; } }

        public void WriteStartRow()
        {
        }

        unsafe void StoreDirectly(UInt64 length, SByte* data)
        {
            if (length == 0UL) return;

            // Length is cast to int, so one write must stay under 2 GB; a zero length writes
            // nothing.
            m_back.Write(new ReadOnlySpan<Byte>(data, (int)length));
            GC.KeepAlive(this);
        }
    }
}
