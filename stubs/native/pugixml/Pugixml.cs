// Stand-in for the pugixml XML library that was linked into the native part of the module: its
// document, node and XPath classes are only held by pointer, and the encoding enum is used by
// value.
namespace pugi
{
    /// <summary>The text encodings a document can be read from or written in.</summary>
    public enum xml_encoding
    {
        encoding_auto,
        encoding_utf8,
        encoding_utf16_le,
        encoding_utf16_be,
        encoding_utf16,
        encoding_utf32_le,
        encoding_utf32_be,
        encoding_utf32,
        encoding_wchar,
        encoding_latin1,
    }

    public unsafe struct xml_document { }

    public unsafe struct xml_node { }

    public unsafe struct xml_attribute { }

    public unsafe struct xml_text { }

    public unsafe struct xml_parse_result { }

    public unsafe struct xml_node_struct { }

    public unsafe struct xml_attribute_struct { }

    public unsafe struct xpath_node { }

    public unsafe struct xpath_query { }

    namespace impl
    {
        namespace u
        {
            // The library's internal helpers (its unnamed namespace).
            public unsafe struct xpath_node_set_raw { }

            public unsafe struct xpath_ast_node { }

            public unsafe struct xpath_allocator { }

            public unsafe struct document_order_comparator { }

            public unsafe struct duplicate_comparator { }
        }
    }
}
