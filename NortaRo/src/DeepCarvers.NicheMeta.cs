using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// CRW metadata: the CIFF heaps under the root, searched for the camera's make and model
    /// (0x080A), the capture time (0x180E) and the image size (0x1810).
    /// </summary>
    internal partial class DeepCRW
    {
        private void readHeap(CarveView v, ulong start, ulong length, int depth)
        {
            if (depth > 4 || length < 6UL || !v.le32(start + length - 4UL, out uint table) || table > length - 6UL || !v.le16(start + table, out uint count) || count > 256U)
            {
                return;
            }
            byte[] record = new byte[10];
            for (uint i = 0; i < count; i++)
            {
                if (!v.read(start + table + 2UL + 10UL * i, record, 10))
                {
                    return;
                }
                ushort tag = (ushort)(record[0] | record[1] << 8);
                uint size = (uint)(record[2] | record[3] << 8 | record[4] << 16 | record[5] << 24);
                uint offset = (uint)(record[6] | record[7] << 8 | record[8] << 16 | record[9] << 24);
                // Records whose data lies in the record itself carry no heap reference.
                if ((tag & 0xC000) != 0 || (ulong)offset + size > table)
                {
                    continue;
                }
                int type = tag & 0x3800;
                int id = tag & 0x3FFF;
                ulong at = start + offset;
                if (type == 0x2800 || type == 0x3000)
                {
                    readHeap(v, at, size, depth + 1);
                }
                else if (id == 0x080A && size > 1U && size <= 256U)
                {
                    byte[] text = new byte[size];
                    if (v.read(at, text, (int)size))
                    {
                        string[] parts = Encoding.Latin1.GetString(text).Split('\0');
                        m_Make = parts.Length > 0 && parts[0].Trim().Length > 0 ? parts[0].Trim() : m_Make;
                        m_Model = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1].Trim() : m_Model;
                    }
                }
                else if (id == 0x180E && size >= 4U && v.le32(at, out uint seconds) && seconds > 0U)
                {
                    m_DateTime = DateTime.UnixEpoch.AddSeconds(seconds);
                }
                else if (id == 0x1810 && size >= 8U && v.le32(at, out uint width) && v.le32(at + 4UL, out uint height))
                {
                    xres = width;
                    yres = height;
                }
            }
        }
    }

    /// <summary>
    /// X3F metadata: the PROP section's name/value pairs (UTF-16) give the camera's make and
    /// model and the capture time.
    /// </summary>
    internal partial class DeepX3F
    {
        private void readProperties(CarveView v, ulong dir, uint entries)
        {
            for (uint i = 0; i < entries; i++)
            {
                if (!v.le32(dir + 12UL + 12UL * i, out uint offset) || !v.le32(dir + 16UL + 12UL * i, out uint length) || !v.tag(dir + 20UL + 12UL * i, "PROP"))
                {
                    continue;
                }
                if (!v.tag(offset, "SECp") || !v.le32(offset + 8UL, out uint count) || !v.le32(offset + 12UL, out uint format) || format != 0U || count > 1024U)
                {
                    return;
                }
                ulong text = offset + 24UL + 8UL * count;
                if (text >= (ulong)offset + length || (ulong)offset + length - text > 1U << 20)
                {
                    return;
                }
                byte[] chars = new byte[(ulong)offset + length - text];
                if (!v.read(text, chars, chars.Length))
                {
                    return;
                }
                Dictionary<string, string> props = new Dictionary<string, string>(StringComparer.Ordinal);
                for (uint k = 0; k < count; k++)
                {
                    if (!v.le32(offset + 24UL + 8UL * k, out uint name) || !v.le32(offset + 28UL + 8UL * k, out uint value))
                    {
                        return;
                    }
                    props[utf16z(chars, name)] = utf16z(chars, value);
                }
                if (props.TryGetValue("CAMMANUF", out string make) && make.Length > 0)
                {
                    m_Make = make;
                }
                if (props.TryGetValue("CAMMODEL", out string model) && model.Length > 0)
                {
                    m_Model = model;
                }
                if (props.TryGetValue("TIME", out string time) && long.TryParse(time, out long seconds) && seconds > 0L)
                {
                    m_DateTime = DateTime.UnixEpoch.AddSeconds(seconds);
                }
                return;
            }
        }

        /// <summary>The NUL-ended UTF-16 string at character index at.</summary>
        private static string utf16z(byte[] chars, uint at)
        {
            int start = (int)Math.Min(at * 2UL, (ulong)chars.Length);
            int end = start;
            while (end + 1 < chars.Length && (chars[end] | chars[end + 1]) != 0)
            {
                end += 2;
            }
            return Encoding.Unicode.GetString(chars, start, end - start).Trim();
        }
    }
}
