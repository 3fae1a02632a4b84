using System.IO;

namespace NortaRo
{
    /// <summary>
    /// The HTML templates the iOS exporters fill (IdevChatHtml, IdevContactHtml, IdevBookmarkHtml,
    /// IdevNoteHtml, IdevWalletHtml): elements marked with dd-id are the places and stanzas they
    /// look up. Written into the workspace once, since the exporters load a template file.
    /// </summary>
    internal static class IdevTemplates
    {
        private const string Style = "<style>body{font-family:sans-serif}.me{text-align:right;color:#06c}.ts{color:#888;font-size:small}</style>";

        internal const string Chat =
            "<html><head><meta charset=\"utf-8\"/><title dd-id=\"title\"></title>" + Style + "</head><body>" +
            "<h1 dd-id=\"peers\"></h1><p><a dd-id=\"transcript-file\"></a></p><div>" +
            "<div dd-id=\"message\"><div class=\"ts\" dd-id=\"message-timestamp\"></div><b dd-id=\"message-peer-name\"></b> <span dd-id=\"message-peer-text\"></span><div class=\"me\" dd-id=\"message-me\"></div></div>" +
            "<div dd-id=\"file\"><div class=\"ts\" dd-id=\"file-timestamp\"></div><b dd-id=\"file-peer-name\"></b> <a dd-id=\"file-peer-link\"></a><div class=\"me\"><a dd-id=\"file-me\"></a></div></div>" +
            "<div dd-id=\"missed\"><div class=\"ts\" dd-id=\"missed-timestamp\"></div><b dd-id=\"missed-peer-name\"></b> <a dd-id=\"missed-peer-link\"></a><img dd-id=\"missed-peer-thumb\"/><div class=\"me\" dd-id=\"missed-me\"></div><img dd-id=\"missed-thumb\"/></div>" +
            "<div dd-id=\"picture\"><div class=\"ts\" dd-id=\"picture-timestamp\"></div><b dd-id=\"picture-peer-name\"></b> <img dd-id=\"picture-peer-link\"/><div class=\"me\"><img dd-id=\"picture-me\"/></div></div>" +
            "<div dd-id=\"voice\"><div class=\"ts\" dd-id=\"voice-timestamp\"></div><b dd-id=\"voice-peer-name\"></b> <audio controls=\"controls\" dd-id=\"voice-peer-link\"></audio><div class=\"me\"><audio controls=\"controls\" dd-id=\"voice-me\"></audio></div></div>" +
            "<div dd-id=\"clip\"><div class=\"ts\" dd-id=\"clip-timestamp\"></div><b dd-id=\"clip-peer-name\"></b> <video controls=\"controls\" dd-id=\"clip-peer-link\"></video><div class=\"me\"><video controls=\"controls\" dd-id=\"clip-me\"></video></div></div>" +
            "</div></body></html>";

        internal const string Contact =
            "<html><head><meta charset=\"utf-8\"/><title>Contact</title>" + Style + "</head><body>" +
            "<p><a dd-id=\"vcard-file\"></a></p><img dd-id=\"card-logo\"/>" +
            "<div dd-id=\"names\"><h1 dd-id=\"names-FN\"></h1><div dd-id=\"names-N\"></div><div dd-id=\"names-ORG\"></div><div dd-id=\"names-TITLE\"></div></div><table>" +
            "<tr dd-id=\"field\"><td dd-id=\"field-name\"></td><td><span dd-id=\"field-text\"></span>" +
            "<span dd-id=\"field-ADR\"><span dd-id=\"adr-street\"></span>, <span dd-id=\"adr-city\"></span> <span dd-id=\"adr-zip\"></span>, <span dd-id=\"adr-state\"></span>, <span dd-id=\"adr-country\"></span></span>" +
            "<span dd-id=\"field-IMPP\"><span dd-id=\"impp-userid\"></span> (<span dd-id=\"impp-imservice\"></span>)</span></td></tr>" +
            "</table></body></html>";

        internal const string Bookmark =
            "<html><head><meta charset=\"utf-8\"/><title>Bookmarks</title>" + Style + "</head><body><ul>" +
            "<li dd-id=\"bookmark\"><a dd-id=\"bookmark-link\"></a> <span class=\"ts\" dd-id=\"bookmark-folder\"></span></li>" +
            "</ul></body></html>";

        internal const string Note =
            "<html><head><meta charset=\"utf-8\"/><title>Note</title>" + Style + "</head><body>" +
            "<h1 dd-id=\"title\"></h1><pre dd-id=\"plain-text\"></pre>" +
            "<div dd-id=\"file\"><a dd-id=\"file-link\"></a><img dd-id=\"file-thumb\"/></div>" +
            "<div dd-id=\"missed\"><span dd-id=\"missed-name\"></span><img dd-id=\"missed-thumb\"/></div>" +
            "</body></html>";

        internal const string Wallet =
            "<html><head><meta charset=\"utf-8\"/><title>Wallet</title>" + Style + "</head><body>" +
            "<div dd-id=\"card\"><img dd-id=\"card-logo\"/><table><tr dd-id=\"card-field\"><td dd-id=\"field-label\"></td><td dd-id=\"field-value\"></td></tr></table></div>" +
            "</body></html>";

        /// <summary>
        /// The path of the named template in folder, written there on first use.
        /// </summary>
        internal static string PathOf(string folder, string name, string text)
        {
            string path = Path.Combine(folder, "template-" + name + ".html");
            if (!File.Exists(path))
            {
                File.WriteAllText(path, text);
            }
            return path;
        }
    }
}
