/*
 * Extension helpers for filling an XML-loaded HTML template. They find elements by XPath and log
 * when one is missing, strip the dd-id marker attribute, and detach template pieces. Other helpers
 * update text, links and pictures, and insert deep clones of a stanza. Each helper returns null or
 * its input unchanged when given null, so chained calls over a broken template do nothing instead
 * of throwing at that step.
 */
using System.Xml;

#pragma warning disable IDE0130
namespace NortaRo
#pragma warning restore IDE0130
{
    public static class HtmlTemplateF
    {
        public static XmlElement SelectEl(this XmlNode el, string path)
        {
            // SelectSingleNode returns the first match, and a match that is not an element also
            // becomes null and is logged.
            XmlElement res = el.SelectSingleNode(path) as XmlElement;
            if (res == null) Logger.Trace("[iOS] Html template is broken, no node for {0}", path);
            return res;
        }

        public static XmlElement SelectElDropId(this XmlNode el, string path)
        {
            XmlElement me = el.SelectEl(path);
            if (me == null) return null;

            XmlAttributeCollection attrs = me.Attributes;
            if (attrs == null) return me;

            XmlAttribute id = attrs["dd-id"];
            if (id == null) return me;
            // Once the marker is removed, a later lookup by that dd-id no longer finds this
            // element.
            attrs.Remove(id);
            return me;
        }

        public static XmlElement SelectElDropIdUnlink(this XmlNode el, string path)
        {
            XmlElement me = el.SelectElDropId(path);
            if (me == null) return me;

            // The detached element keeps its children, so it can serve as a template for clones.
            me.ParentNode.RemoveChild(me);
            return me;
        }

        public static XmlElement UpdateText(this XmlElement el, string sval)
        {
            if (el != null) el.InnerText = sval;
            return el;
        }

        public static XmlElement UpdateAttachment(this XmlElement el, string href, string title)
        {
            if (el == null) return el;
            if (href != null) el.SetAttribute("href", href); else el.RemoveAttribute("href");
            el.InnerText = title;
            return el;
        }

        public static XmlElement UpdatePicture(this XmlElement el, XmlElement imgEl, string src)
        {
            if (el == null) return el;
            // With no src, an img element is swapped for an empty span. With a src, a placeholder
            // is swapped back for imgEl. The returned element is the one now in the tree, so
            // callers must keep it for the next update.
            if (src == null) 
            { 
                if (el == imgEl)
                {
                    el = imgEl.OwnerDocument.CreateElement("span");
                    imgEl.ParentNode.ReplaceChild(el, imgEl);
                }
            } else {
                if (el != imgEl)
                {
                    el.ParentNode.ReplaceChild(imgEl, el);
                    el = imgEl;
                }
                el.SetAttribute("src", src);
            }
            return el;
        }

        public static XmlNode AppendStanza(this XmlNode list, XmlElement stanza, XmlNode @ref)
        {
            if (list != null && stanza != null)
            {
                XmlNode el = stanza.CloneNode(true);
                // A null ref puts the clone first. Returning the clone lets callers pass it as the
                // next ref, so stanzas keep call order.
                list.InsertAfter(el, @ref);
                return el;
            }
            return @ref;
        }
    }
}
