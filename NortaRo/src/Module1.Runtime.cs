using System;
using System.Runtime.InteropServices;
using System.Text;
using ATL;
using pugi;
using pugi.impl.u;

/// <summary>
/// The linked-in runtime pieces of Module1.RuntimeHelpers.cs: the XML parser's buffer conversions and node
/// helpers, the COM/ATL string and array helpers, the critical-section start-up, the
/// application object and the module start-up state.
/// </summary>
internal partial class Module1
{
    // --- XML buffers: every input encoding is converted to a malloc'ed UTF-8 buffer ------------

    /// <summary>
    /// Guesses the encoding of an XML buffer from its byte order mark or from how "&lt;?" is
    /// spelled in its first bytes; UTF-8 when nothing else fits.
    /// </summary>
    internal static unsafe xml_encoding ofh(byte* data, ulong size)
    {
        if (size < 4)
        {
            if (size >= 2 && data[0] == 0xFE && data[1] == 0xFF)
            {
                return xml_encoding.encoding_utf16_be;
            }
            if (size >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                return xml_encoding.encoding_utf16_le;
            }
            return xml_encoding.encoding_utf8;
        }
        byte d0 = data[0], d1 = data[1], d2 = data[2], d3 = data[3];
        if (d0 == 0x00 && d1 == 0x00 && d2 == 0xFE && d3 == 0xFF)
        {
            return xml_encoding.encoding_utf32_be;
        }
        if (d0 == 0xFF && d1 == 0xFE && d2 == 0x00 && d3 == 0x00)
        {
            return xml_encoding.encoding_utf32_le;
        }
        if (d0 == 0xFE && d1 == 0xFF)
        {
            return xml_encoding.encoding_utf16_be;
        }
        if (d0 == 0xFF && d1 == 0xFE)
        {
            return xml_encoding.encoding_utf16_le;
        }
        if (d0 == 0xEF && d1 == 0xBB && d2 == 0xBF)
        {
            return xml_encoding.encoding_utf8;
        }
        if (d0 == 0x00 && d1 == 0x00 && d2 == 0x00 && d3 == 0x3C)
        {
            return xml_encoding.encoding_utf32_be;
        }
        if (d0 == 0x3C && d1 == 0x00 && d2 == 0x00 && d3 == 0x00)
        {
            return xml_encoding.encoding_utf32_le;
        }
        if (d0 == 0x00 && d1 == 0x3C && d2 == 0x00 && d3 == 0x3F)
        {
            return xml_encoding.encoding_utf16_be;
        }
        if (d0 == 0x3C && d1 == 0x00 && d2 == 0x3F && d3 == 0x00)
        {
            return xml_encoding.encoding_utf16_le;
        }
        return xml_encoding.encoding_utf8;
    }

    /// <summary>
    /// Copies text into a new zero-terminated buffer from the parser's allocation function.
    /// </summary>
    private static unsafe bool XmlOutputBuffer(sbyte** out_buffer, ulong* out_length, byte[] utf8)
    {
        byte* buffer = (byte*)oen((ulong)utf8.Length + 1UL);
        if (buffer == null)
        {
            return false;
        }
        Marshal.Copy(utf8, 0, (IntPtr)buffer, utf8.Length);
        buffer[utf8.Length] = 0;
        *out_buffer = (sbyte*)buffer;
        *out_length = (ulong)utf8.Length;
        return true;
    }

    private static unsafe bool XmlConvert(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, Encoding encoding)
    {
        byte[] source = new byte[size];
        if (size != 0UL)
        {
            Marshal.Copy((IntPtr)contents, source, 0, (int)size);
        }
        string text = encoding.GetString(source);
        return XmlOutputBuffer(out_buffer, out_length, Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// UTF-8 input: a mutable buffer is used in place; otherwise it is copied.
    /// </summary>
    internal static unsafe bool ofj(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, [MarshalAs(UnmanagedType.U1)] bool is_mutable)
    {
        if (is_mutable)
        {
            *out_buffer = (sbyte*)contents;
            *out_length = size;
            return true;
        }
        byte* buffer = (byte*)oen(size + 1UL);
        if (buffer == null)
        {
            return false;
        }
        if (size != 0UL)
        {
            Buffer.MemoryCopy(contents, buffer, size, size);
        }
        buffer[size] = 0;
        *out_buffer = (sbyte*)buffer;
        *out_length = size;
        return true;
    }

    /// <summary>
    /// Latin-1 input: ASCII-only text is taken as it is; anything else is converted to UTF-8.
    /// </summary>
    internal static unsafe bool ofk(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, [MarshalAs(UnmanagedType.U1)] bool is_mutable)
    {
        byte* bytes = (byte*)contents;
        ulong i = 0UL;
        while (i < size && bytes[i] < 0x80)
        {
            i++;
        }
        if (i == size)
        {
            return ofj(out_buffer, out_length, contents, size, is_mutable);
        }
        return XmlConvert(out_buffer, out_length, contents, size, Encoding.Latin1);
    }

    internal static unsafe bool olg(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, ahv opt)
    {
        return XmlConvert(out_buffer, out_length, contents, size & ~1UL, new UnicodeEncoding(false, false));
    }

    internal static unsafe bool olh(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, ahw opt)
    {
        return XmlConvert(out_buffer, out_length, contents, size & ~1UL, new UnicodeEncoding(true, false));
    }

    internal static unsafe bool oli(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, ahx opt)
    {
        return XmlConvert(out_buffer, out_length, contents, size & ~3UL, new UTF32Encoding(false, false));
    }

    internal static unsafe bool olj(sbyte** out_buffer, ulong* out_length, void* contents, ulong size, ahy opt)
    {
        return XmlConvert(out_buffer, out_length, contents, size & ~3UL, new UTF32Encoding(true, false));
    }

    // --- XML nodes ---------------------------------------------------------------------------------

    // xml_attribute_struct (x64): header 0, name 8, value 16, previous 24, next 32.
    private const int XmlAttributeValue = 16;
    // xml_document: root 0, buffer 8.
    private const int XmlDocumentBuffer = 8;
    // xpath_node: node 0, attribute 8.  xpath_node_set_raw: type 0, begin 8, end 16, end of storage 24.

    /// <summary>
    /// xml_attribute::set_value(bool): the value becomes "true" or "false".
    /// </summary>
    internal static unsafe bool ogi(xml_attribute* attribute, [MarshalAs(UnmanagedType.U1)] bool rhs)
    {
        byte* attr = *(byte**)attribute;
        if (attr == null)
        {
            return false;
        }
        byte[] text = Encoding.ASCII.GetBytes(rhs ? "true" : "false");
        sbyte* value;
        ulong length;
        if (!XmlOutputBuffer(&value, &length, text))
        {
            return false;
        }
        *(sbyte**)(attr + XmlAttributeValue) = value;
        return true;
    }

    /// <summary>
    /// xml_document teardown: the parsed buffer is freed and the document left without a root.
    /// </summary>
    internal static unsafe void ohd(xml_document* document)
    {
        void** doc = (void**)document;
        void* buffer = *(void**)((byte*)doc + XmlDocumentBuffer);
        if (buffer != null)
        {
            oeo(buffer);
        }
        *(void**)((byte*)doc + XmlDocumentBuffer) = null;
        doc[0] = null;
    }

    /// <summary>
    /// Document order of two XPath nodes: nodes and attributes are carved from the document's
    /// pages in parse order, so their addresses give the order; an attribute follows its node.
    /// </summary>
    internal static unsafe bool oht(document_order_comparator* pred, xpath_node* lhs, xpath_node* rhs)
    {
        ulong leftNode = ((ulong*)lhs)[0], leftAttr = ((ulong*)lhs)[1];
        ulong rightNode = ((ulong*)rhs)[0], rightAttr = ((ulong*)rhs)[1];
        if (leftNode != rightNode)
        {
            return leftNode < rightNode;
        }
        return leftAttr < rightAttr;
    }

    /// <summary>
    /// Ordering used to drop duplicates: attributes before nodes, each by address.
    /// </summary>
    internal static unsafe bool ohu(duplicate_comparator* pred, xpath_node* lhs, xpath_node* rhs)
    {
        ulong leftAttr = ((ulong*)lhs)[1], rightAttr = ((ulong*)rhs)[1];
        if (leftAttr != 0UL)
        {
            return rightAttr == 0UL || leftAttr < rightAttr;
        }
        if (rightAttr != 0UL)
        {
            return false;
        }
        return ((ulong*)lhs)[0] < ((ulong*)rhs)[0];
    }

    /// <summary>
    /// Appends a node to a raw XPath node set, doubling its storage when full.
    /// </summary>
    internal static unsafe void ojc(xpath_ast_node* step, xpath_node_set_raw* ns, xml_node_struct* node, xpath_allocator* alloc)
    {
        if (node == null)
        {
            return;
        }
        byte* set = (byte*)ns;
        ulong* begin = *(ulong**)(set + 8);
        ulong* end = *(ulong**)(set + 16);
        ulong* eos = *(ulong**)(set + 24);
        if (end == eos)
        {
            ulong count = (ulong)(end - begin) / 2UL;
            ulong capacity = count == 0UL ? 4UL : count * 2UL;
            ulong* grown = (ulong*)oen(capacity * 16UL);
            if (grown == null)
            {
                throw new OutOfMemoryException();
            }
            if (begin != null)
            {
                Buffer.MemoryCopy(begin, grown, capacity * 16UL, count * 16UL);
            }
            begin = grown;
            end = grown + count * 2UL;
            *(ulong**)(set + 8) = begin;
            *(ulong**)(set + 24) = grown + capacity * 2UL;
        }
        end[0] = (ulong)node;
        end[1] = 0UL;
        *(ulong**)(set + 16) = end + 2;
    }

    /// <summary>
    /// Frees a compiled XPath query (it was allocated with the parser's allocation function).
    /// </summary>
    internal static unsafe void okb(void* impl)
    {
        oeo(impl);
    }

    // --- COM / ATL / MFC helpers ---------------------------------------------------------------

    /// <summary>
    /// _bstr_t::Data_t::Release: {BSTR 0, char* 8, reference count 16}. The last release frees
    /// the wide string, the narrow copy and the 24-byte record.
    /// </summary>
    internal static unsafe void nrr(void* data)
    {
        byte* d = (byte*)data;
        uint count = --*(uint*)(d + 16);
        if (count != 0U)
        {
            return;
        }
        SysFreeString(*(char**)d);
        void* narrow = *(void**)(d + 8);
        if (narrow != null)
        {
            delete(narrow);
        }
        delete(data, 24UL);
    }

    /// <summary>
    /// CStringA::GetString: the character buffer is the string's only member.
    /// </summary>
    internal static unsafe sbyte* otn(dm* str)
    {
        return *(sbyte**)str;
    }

    /// <summary>
    /// basic_string::erase(offset, count), count -1 meaning to the end: the tail is cut off.
    /// The strings of these records hold 8-bit characters.
    /// </summary>
    private static unsafe void StdStringErase(void* str, long offset, long count)
    {
        byte* s = (byte*)str;
        ulong size = *(ulong*)(s + 16);
        ulong capacity = *(ulong*)(s + 24);
        if ((ulong)offset > size)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), "invalid string position");
        }
        ulong remove = count < 0 || (ulong)count > size - (ulong)offset ? size - (ulong)offset : (ulong)count;
        byte* chars = capacity > 15UL ? *(byte**)s : s;
        ulong tail = size - (ulong)offset - remove;
        Buffer.MemoryCopy(chars + offset + (long)remove, chars + offset, tail + 1UL, tail);
        size -= remove;
        chars[size] = 0;
        *(ulong*)(s + 16) = size;
    }

    internal static unsafe void nxr(afj* str, long offset, long count)
    {
        StdStringErase(str, offset, count);
    }

    internal static unsafe void nxs(afk* str, long offset, long count)
    {
        StdStringErase(str, offset, count);
    }

    internal static unsafe void nxu(afl* str, long offset, long count)
    {
        StdStringErase(str, offset, count);
    }

    internal static unsafe void nxv(afm* str, long offset, long count)
    {
        StdStringErase(str, offset, count);
    }

    // CStringArray (x64): vtable 0, m_pData 8, m_nSize 16, m_nMaxSize 24, m_nGrowBy 32.

    /// <summary>
    /// CStringArray::RemoveAt(index, count), count -1 meaning to the end: the removed strings
    /// are released and the rest moves down; an emptied array frees its storage.
    /// </summary>
    internal static unsafe void pcm(CStringArray* array, long index, long count)
    {
        byte* a = (byte*)array;
        ba* data = *(ba**)(a + 8);
        long size = *(long*)(a + 16);
        if (index < 0 || index > size)
        {
            AfxThrowInvalidArgException();
        }
        long remove = count < 0 || count > size - index ? size - index : count;
        for (long i = index; i < index + remove; i++)
        {
            osf((ba*)((byte*)data + i * 8));
        }
        long tail = size - index - remove;
        if (tail > 0)
        {
            Buffer.MemoryCopy((byte*)data + (index + remove) * 8, (byte*)data + index * 8, tail * 8, tail * 8);
        }
        size -= remove;
        *(long*)(a + 16) = size;
        if (size == 0 && data != null)
        {
            delete(data);
            *(ba**)(a + 8) = null;
            *(long*)(a + 24) = 0;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern unsafe int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* section, uint spinCount, uint flags);

    /// <summary>
    /// InitializeCriticalSectionEx: nonzero on success; on failure the thread's last error is
    /// set and read back by the caller.
    /// </summary>
    internal static unsafe int pcn(_RTL_CRITICAL_SECTION* section, uint spinCount, uint flags)
    {
        return InitializeCriticalSectionEx(section, spinCount, flags);
    }

    // --- the application object ------------------------------------------------------------------

    private static IntPtr s_currentApp;

    /// <summary>
    /// CWinApp::InitInstance: the application becomes the module's current one (AfxGetApp).
    /// </summary>
    internal static unsafe int pco(CWinApp* app)
    {
        s_currentApp = (IntPtr)app;
        return 1;
    }

    /// <summary>
    /// ~CWinApp: the module forgets the application if it is the current one.
    /// </summary>
    internal static unsafe void pcp(CWinApp* app)
    {
        if (s_currentApp == (IntPtr)app)
        {
            s_currentApp = IntPtr.Zero;
        }
    }

    // --- module start-up and shutdown --------------------------------------------------------------

    /// <summary>
    /// Set once the native part of the module has been torn down for the process.
    /// </summary>
    internal static bool jwi;

    /// <summary>
    /// Set once the managed part of the module has been torn down for the app domain.
    /// </summary>
    internal static bool jwo;

    /// <summary>
    /// True while the module is loaded as part of a process start (native attach).
    /// </summary>
    internal static bool oqc()
    {
        return __scrt_native_dllmain_reason == 1U;
    }

    /// <summary>
    /// True while the module runs without a native attach notification (plain managed load).
    /// </summary>
    internal static bool oqd()
    {
        return __scrt_native_dllmain_reason == uint.MaxValue;
    }

    /// <summary>
    /// Exit-time destructor of the module's native statics: the runtime-class descriptors of
    /// the CObject family are released and the native side is marked torn down.
    /// </summary>
    internal static unsafe void oim()
    {
        ReleaseRuntimeClass(ref s_deepAbstractClass);
        ReleaseRuntimeClass(ref s_abstractClass);
        ReleaseRuntimeClass(ref s_objectClass);
        jwi = true;
    }

    /// <summary>
    /// Exit-time destructor of the module's managed statics: the current application is
    /// forgotten and the managed side is marked torn down.
    /// </summary>
    internal static void opc()
    {
        s_currentApp = IntPtr.Zero;
        jwo = true;
    }

    private static unsafe void ReleaseRuntimeClass(ref IntPtr slot)
    {
        IntPtr rc = System.Threading.Interlocked.Exchange(ref slot, IntPtr.Zero);
        if (rc == IntPtr.Zero)
        {
            return;
        }
        Marshal.FreeCoTaskMem(*(IntPtr*)rc);
        NativeMemory.Free((void*)rc);
    }
}
