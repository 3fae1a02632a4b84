/*
 * Builds a bookmark page from an HTML template loaded as XML. The element marked dd-id='bookmark'
 * becomes a row template: it is detached, and its previous sibling is remembered as the insert
 * point. For each bookmark, AddName, AddLink and AddFolder edit that template in place.
 * EndBookmark then inserts a deep clone after the last inserted row, so rows appear in call order.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using Claunia.PropertyList;

namespace NortaRo
{
    public sealed class IdevBookmarkHtml
    {
        XmlDocument m_doc;

        XmlNode m_listEl;
        XmlNode m_listRef;

        XmlElement m_bkEl;
        XmlElement m_linkEl;
        XmlElement m_folderEl;

        public IdevBookmarkHtml(String tpl)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities in the template are not fetched.
            doc.XmlResolver = null;
            doc.Load(tpl);
            m_doc = doc;

            XmlElement ul = doc.SelectElDropId("//*[@dd-id='bookmark']");
            m_bkEl = ul;
            if (ul != null)
            {
                m_linkEl = ul.SelectElDropId("//*[@dd-id='bookmark-link']");
                m_folderEl = m_bkEl.SelectElDropId("//*[@dd-id='bookmark-folder']");
                m_listEl = m_bkEl.ParentNode;
                // If the row had no previous sibling, this is null and the first clone goes to the
                // start of the list.
                m_listRef = m_bkEl.PreviousSibling;
                m_listEl.RemoveChild(m_bkEl);
            }

            GC.KeepAlive(this);
        }

        public void SaveToFile(String path)
        {
            m_doc.Save(path);
            GC.KeepAlive(this);
        }

        public void StartBookmark()
        {
        }

        public void AddName(String name)
        {
            m_linkEl.InnerText = name;
            GC.KeepAlive(this);
        }

        public void AddLink(String link)
        {
            if (link == null) m_linkEl.RemoveAttribute("href");
            else m_linkEl.SetAttribute("href", link);
            GC.KeepAlive(this);
        }

        public void AddFolder(String folder)
        {
            m_folderEl.InnerText = folder;
            GC.KeepAlive(this);
        }

        public void EndBookmark()
        {
            XmlNode el = m_bkEl.CloneNode(true);
            m_listEl.InsertAfter(el, m_listRef);
            m_listRef = el;
        }
    }
}
