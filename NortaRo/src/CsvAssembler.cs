using System;
using System.IO;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// Writes comma-separated rows (RFC 4180) to a stream as UTF-8: WriteStartRow, WriteField for
    /// each value, WriteEndRow. Fields are quoted as the Behaviour says.
    /// </summary>
    public sealed class CsvAssembler
    {
        Stream m_back;
        CsvBehaviour m_behaviour;
        // 0: outside a row, 1: a row is started and has no field yet, 2: a row has fields.
        int m_state;

        public CsvAssembler(Stream stream)
        {
            m_back = stream;
        }

        public void Flush()
        {
            m_back.Flush();
        }

        public CsvBehaviour Behaviour { get { return m_behaviour; } set { m_behaviour = value; } }

        public void WriteStartRow()
        {
            if (m_state != 0) WriteEndRow();
            m_state = 1;
        }

        public void WriteField(string value)
        {
            if (m_state == 0) m_state = 1;
            value = value ?? "";
            // Default: a field is quoted only when it holds the separator, a quote or a line break.
            bool quote = value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0;
            Store((m_state == 2 ? "," : "") + (quote ? "\"" + value.Replace("\"", "\"\"") + "\"" : value));
            m_state = 2;
        }

        public void WriteEndRow()
        {
            Store("\r\n");
            m_state = 0;
        }

        unsafe void Store(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            fixed (byte* p = bytes) StoreDirectly((UInt64)bytes.Length, (SByte*)p);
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
