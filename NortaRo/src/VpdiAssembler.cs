using System;
using System.IO;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// Writes versit personal data (vCard, iCalendar) content lines to a stream as UTF-8:
    /// WriteStartProperty, optional WriteStartParam / WriteParamValue / WriteEndParam, WriteValue,
    /// WriteEndProperty. Lines longer than 75 octets are folded (CRLF and a space), never inside
    /// a character or an escape; values escape \ ; , and line breaks, parameter values are quoted
    /// when they hold , ; or : and carry ^ " and line breaks as RFC 6868 ^ escapes.
    /// </summary>
    public sealed class VpdiAssembler
    {
        Stream m_back;
        // 0: property head (or no property), 1: parameter with no value yet, 2: parameter with
        // values, 3: in the value.
        int m_state;
        // Octets on the current physical line.
        UInt64 m_column;

        public VpdiAssembler(Stream stream)
        {
            m_back = stream;
        }

        public void Flush()
        {
            m_back.Flush();
        }

        public void WriteStartProperty(string name)
        {
            Put(name);
        }

        public void WriteStartParam(string name)
        {
            Put(";" + name + "=");
            m_state = 1;
        }

        public void WriteParamValue(string value)
        {
            if (m_state == 2) Put(",");
            value = (value ?? "").Replace("^", "^^").Replace("\"", "^'").Replace("\r\n", "^n").Replace("\n", "^n").Replace("\r", "^n");
            bool quote = value.IndexOfAny(new[] { ',', ';', ':' }) >= 0;
            PutText(quote ? "\"" + value + "\"" : value, false);
            m_state = 2;
        }

        public void WriteEndParam()
        {
            m_state = 0;
        }

        /// <summary>Writes the value; several components are separated by ';' (as in N or ADR).</summary>
        public void WriteValue(params string[] components)
        {
            for (int i = 0; i < components.Length; i++)
            {
                if (m_state != 3 || i > 0) Put(m_state != 3 ? ":" : ";");
                m_state = 3;
                PutText(components[i] ?? "", true);
            }
        }

        public void WriteEndProperty()
        {
            if (m_state != 3) Put(":");
            Store("\r\n");
            m_state = 0;
            m_column = 0;
        }

        void PutText(string text, bool escape)
        {
            foreach (Rune r in text.EnumerateRunes())
            {
                if (!escape) Put(r.ToString());
                else if (r.Value == '\r') continue;
                else Put(r.Value == '\n' ? "\\n" : r.Value == '\\' || r.Value == ';' || r.Value == ',' ? "\\" + r : r.ToString());
            }
        }

        // Writes a piece that a fold must not split, folding first when it would pass 75 octets.
        void Put(string piece)
        {
            UInt64 length = (UInt64)Encoding.UTF8.GetByteCount(piece);
            if (m_column + length > 75 && m_column > 1)
            {
                Store("\r\n ");
                m_column = 1;
            }
            Store(piece);
            m_column += length;
        }

        unsafe void Store(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            fixed (byte* p = bytes) StoreDirectly((UInt64)bytes.Length, (SByte*)p);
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
