/*
 * Builds a chat transcript by loading an XML/HTML template and filling placeholder elements found
 * by their dd-id attributes. The constructor caches the title, peers and transcript slots and
 * detaches six stanza templates: message, file, missed, picture, voice and clip. It also caches
 * each template's inner slots. Callers set a time with StartMessageWithTimestamp, fill one
 * stanza's slots with its Add methods, then call the matching Emit method, which passes the
 * template to HtmlTemplateF.AppendStanza at a shared list position. SaveToFile writes the document
 * when all stanzas are in.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml;

namespace NortaRo;

public sealed unsafe class IdevChatHtml
{
    private XmlDocument m_doc;
    private XmlElement m_titleEl;
    private XmlElement m_peersEl;
    private XmlElement m_transcriptEl;
    /// <summary>
    /// Parent that receives every emitted stanza. It is taken from the message template's parent,
    /// so stanzas of all kinds go into this one list.
    /// </summary>
    private XmlNode m_listEl;
    /// <summary>
    /// Node after which the next stanza is placed. It starts as the message template's previous
    /// sibling, which is null when that template was the first child. Each AppendStanza call
    /// replaces it with the node it returns.
    /// </summary>
    private XmlNode m_listRef;
    /// <summary>
    /// Timestamp for the next emitted stanza. Zero means none, and AppendStanza resets it to zero
    /// once it has been written.
    /// </summary>
    private ulong m_currTs;
    private XmlElement m_msgEl;
    private XmlElement m_msgTsEl;
    private XmlElement m_msgPeerNameEl;
    private XmlElement m_msgPeerTextEl;
    private XmlElement m_msgMeEl;
    private XmlElement m_fileEl;
    private XmlElement m_fileTsEl;
    private XmlElement m_filePeerNameEl;
    private XmlElement m_filePeerLinkEl;
    private XmlElement m_fileMeEl;
    private XmlElement m_missEl;
    private XmlElement m_missTsEl;
    private XmlElement m_missPeerNameEl;
    private XmlElement m_missPeerLinkEl;
    /// <summary>
    /// This field and m_missPeerThumbEl start as the same element. The slot field is replaced by
    /// each UpdatePicture result, while the Img field keeps the element found in the template, so
    /// both can be passed on later calls. The picture, voice and clip Link/Img, Link/Aud and
    /// Link/Vid pairs work the same way.
    /// </summary>
    private XmlElement m_missPeerThumbEl;
    private XmlElement m_missPeerThumbImgEl;
    private XmlElement m_missMeEl;
    private XmlElement m_missThumbEl;
    private XmlElement m_missThumbImgEl;
    private XmlElement m_picEl;
    private XmlElement m_picTsEl;
    private XmlElement m_picPeerNameEl;
    private XmlElement m_picPeerLinkEl;
    private XmlElement m_picPeerLinkImgEl;
    private XmlElement m_picMeEl;
    private XmlElement m_picMeImgEl;
    private XmlElement m_voiEl;
    private XmlElement m_voiTsEl;
    private XmlElement m_voiPeerNameEl;
    private XmlElement m_voiPeerLinkEl;
    private XmlElement m_voiPeerLinkAudEl;
    private XmlElement m_voiMeEl;
    private XmlElement m_voiMeAudEl;
    private XmlElement m_clipEl;
    private XmlElement m_clipTsEl;
    private XmlElement m_clipPeerNameEl;
    private XmlElement m_clipPeerLinkEl;
    private XmlElement m_clipPeerLinkVidEl;
    private XmlElement m_clipMeEl;
    private XmlElement m_clipMeVidEl;

    public IdevChatHtml(string tpl) {
    	var doc = new XmlDocument();
        doc.Load(tpl);
        m_doc = doc;
        // Each XPath names one dd-id placeholder. The title, peers and transcript slots are filled
        // in place and stay where the template has them.
        m_titleEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='title']");
        m_peersEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='peers']");
        m_transcriptEl = HtmlTemplateF.SelectElDropId(doc, ".//*[@dd-id='transcript-file']");

        XmlElement clipEl;
        XmlElement picEl;
        XmlElement voiEl;
        XmlElement msgEl;
        XmlElement missEl;
        XmlElement fileEl;
        // The message template fixes the list position: its parent and previous sibling are saved
        // before it is removed. If the template has no message element, m_listEl stays null for
        // every stanza kind.
        msgEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='message']");
        m_msgEl = msgEl;
        if (msgEl != null) {
			// Slots are searched relative to the template element, so each cached slot lives
			// inside it and travels with it whenever that element is passed to AppendStanza.
			m_msgTsEl = HtmlTemplateF.SelectElDropId(msgEl, ".//*[@dd-id='message-timestamp']");
			m_msgPeerNameEl = HtmlTemplateF.SelectElDropId(m_msgEl, ".//*[@dd-id='message-peer-name']");
			m_msgPeerTextEl = HtmlTemplateF.SelectElDropId(m_msgEl, ".//*[@dd-id='message-peer-text']");
			m_msgMeEl = HtmlTemplateF.SelectElDropId(m_msgEl, ".//*[@dd-id='message-me']");
			m_listEl = m_msgEl.ParentNode;
			m_listRef = m_msgEl.PreviousSibling;
			m_listEl.RemoveChild(m_msgEl);
		}
		// The other stanza templates come from SelectElDropIdUnlink with no parent or sibling
		// saved of their own. They are emitted into the message template's list.
		fileEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='file']");
		m_fileEl = fileEl;
		if (fileEl != null) {
			m_fileTsEl = HtmlTemplateF.SelectElDropId(fileEl, ".//*[@dd-id='file-timestamp']");
			m_filePeerNameEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-peer-name']");
			m_filePeerLinkEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-peer-link']");
			m_fileMeEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-me']");
		}
		missEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='missed']");
		m_missEl = missEl;
		if (missEl != null) {
			m_missTsEl = HtmlTemplateF.SelectElDropId(missEl, ".//*[@dd-id='missed-timestamp']");
			m_missPeerNameEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-peer-name']");
			m_missPeerLinkEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-peer-link']");
			XmlElement peerThumbEl;
			peerThumbEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-peer-thumb']");
			m_missPeerThumbImgEl = peerThumbEl;
			m_missPeerThumbEl = peerThumbEl;
			m_missMeEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-me']");
			XmlElement thumbEl;
			thumbEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-thumb']");
			m_missThumbImgEl = thumbEl;
			m_missThumbEl = thumbEl;
		}
		picEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='picture']");
		m_picEl = picEl;
		if (picEl != null) {
			m_picTsEl = HtmlTemplateF.SelectElDropId(picEl, ".//*[@dd-id='picture-timestamp']");
			m_picPeerNameEl = HtmlTemplateF.SelectElDropId(m_picEl, ".//*[@dd-id='picture-peer-name']");
			XmlElement peerLinkImgEl;
			peerLinkImgEl = HtmlTemplateF.SelectElDropId(m_picEl, ".//*[@dd-id='picture-peer-link']");
			m_picPeerLinkImgEl = peerLinkImgEl;
			m_picPeerLinkEl = peerLinkImgEl;
			XmlElement meImgEl;
			meImgEl = HtmlTemplateF.SelectElDropId(m_picEl, ".//*[@dd-id='picture-me']");
			m_picMeImgEl = meImgEl;
			m_picMeEl = meImgEl;
		}
		voiEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='voice']");
		m_voiEl = voiEl;
		if (voiEl != null) {
			m_voiTsEl = HtmlTemplateF.SelectElDropId(voiEl, ".//*[@dd-id='voice-timestamp']");
			m_voiPeerNameEl = HtmlTemplateF.SelectElDropId(m_voiEl, ".//*[@dd-id='voice-peer-name']");
			XmlElement peerLinkAudEl;
			peerLinkAudEl = HtmlTemplateF.SelectElDropId(m_voiEl, ".//*[@dd-id='voice-peer-link']");
			m_voiPeerLinkAudEl = peerLinkAudEl;
			m_voiPeerLinkEl = peerLinkAudEl;
			XmlElement meAudEl;
			meAudEl = HtmlTemplateF.SelectElDropId(m_voiEl, ".//*[@dd-id='voice-me']");
			m_voiMeAudEl = meAudEl;
			m_voiMeEl = meAudEl;
		}
		clipEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='clip']");
		m_clipEl = clipEl;
		if (clipEl != null) {
			m_clipTsEl = HtmlTemplateF.SelectElDropId(clipEl, ".//*[@dd-id='clip-timestamp']");
			m_clipPeerNameEl = HtmlTemplateF.SelectElDropId(m_clipEl, ".//*[@dd-id='clip-peer-name']");
			XmlElement peerLinkVidEl;
			peerLinkVidEl = HtmlTemplateF.SelectElDropId(m_clipEl, ".//*[@dd-id='clip-peer-link']");
			m_clipPeerLinkVidEl = peerLinkVidEl;
			m_clipPeerLinkEl = peerLinkVidEl;
			XmlElement meVidEl;
			meVidEl = HtmlTemplateF.SelectElDropId(m_clipEl, ".//*[@dd-id='clip-me']");
			m_clipMeVidEl = meVidEl;
			m_clipMeEl = meVidEl;
		}
		// GC.KeepAlive(this) only keeps this instance reachable up to this point, here and in the
		// other methods.
		GC.KeepAlive(this);
    }

    public void SaveToFile(string path) {
        m_doc.Save(path);
        GC.KeepAlive(this);
    }

    public void AddTitle(string sval) {
        HtmlTemplateF.UpdateText(m_titleEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeers(string sval) {
        HtmlTemplateF.UpdateText(m_peersEl, sval);
        GC.KeepAlive(this);
    }

    public void AddTranscript(string sval) {
        HtmlTemplateF.UpdateAttachment(m_transcriptEl, sval, sval);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Only records the time. The next Emit call whose template has a timestamp slot consumes it.
    /// </summary>
    public void StartMessageWithTimestamp(ulong ts) {
        m_currTs = ts;
    }

    public void EndMessage() {
    }

    public void AddPeerNameForText(string sval) {
        HtmlTemplateF.UpdateText(m_msgPeerNameEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeerText(string sval) {
        HtmlTemplateF.UpdateText(m_msgPeerTextEl, sval);
        GC.KeepAlive(this);
    }

    public void AddMeText(string sval) {
        HtmlTemplateF.UpdateText(m_msgMeEl, sval);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Nothing here clears the slots, so values from earlier Add calls stay in the template element
    /// until the next Add call for that slot.
    /// </summary>
    public void EmitText() {
        AppendStanza(m_msgEl, m_msgTsEl);
    }

    public void AddPeerNameForFile(string sval) {
        HtmlTemplateF.UpdateText(m_filePeerNameEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeerFile(string filename) {
        HtmlTemplateF.UpdateAttachment(m_filePeerLinkEl, filename, filename);
        GC.KeepAlive(this);
    }

    public void AddMeFile(string filename) {
        HtmlTemplateF.UpdateAttachment(m_fileMeEl, filename, filename);
        GC.KeepAlive(this);
    }

    public void EmitFile() {
        AppendStanza(m_fileEl, m_fileTsEl);
    }

    public void AddPeerNameForMissed(string sval) {
        HtmlTemplateF.UpdateText(m_missPeerNameEl, sval);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// filename and attType go to Module1.idy for the link slot. The thumbnail gets filename only
    /// when thumb is true and null otherwise. U1 marshals the bool as a single byte.
    /// </summary>
    public void AddPeerMissed(string filename, int attType, [MarshalAs(UnmanagedType.U1)] bool thumb) {
        Module1.idy(m_missPeerLinkEl, filename, attType);
        m_missPeerThumbEl = HtmlTemplateF.UpdatePicture(m_missPeerThumbEl, m_missPeerThumbImgEl, thumb? filename : null);
        GC.KeepAlive(this);
    }

    public void AddMeMissed(string filename, int attType, [MarshalAs(UnmanagedType.U1)] bool thumb) {
        Module1.idy(m_missMeEl, filename, attType);
        m_missThumbEl = HtmlTemplateF.UpdatePicture(m_missThumbEl, m_missThumbImgEl, thumb? filename : null);
        GC.KeepAlive(this);
    }

    public void EmitMissed() {
        AppendStanza(m_missEl, m_missTsEl);
    }

    public void AddPeerNameForPicture(string sval) {
        HtmlTemplateF.UpdateText(m_picPeerNameEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeerPicture(string filename) {
        // UpdatePicture receives the current slot and the original image element, and returns the
        // element kept as the slot for the next call.
        m_picPeerLinkEl = HtmlTemplateF.UpdatePicture(m_picPeerLinkEl, m_picPeerLinkImgEl, filename);
        GC.KeepAlive(this);
    }

    public void AddMePicture(string filename) {
        m_picMeEl = HtmlTemplateF.UpdatePicture(m_picMeEl, m_picMeImgEl, filename);
        GC.KeepAlive(this);
    }

    public void EmitPicture() {
        AppendStanza(m_picEl, m_picTsEl);
    }

    public void AddPeerNameForVoice(string sval) {
        HtmlTemplateF.UpdateText(m_voiPeerNameEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeerVoice(string filename) {
        // Voice slots use the same UpdatePicture routine as pictures, with the audio element as
        // the second argument; clips do the same with the video element.
        m_voiPeerLinkEl = HtmlTemplateF.UpdatePicture(m_voiPeerLinkEl, m_voiPeerLinkAudEl, filename);
        GC.KeepAlive(this);
    }

    public void AddMeVoice(string filename) {
        m_voiMeEl = HtmlTemplateF.UpdatePicture(m_voiMeEl, m_voiMeAudEl, filename);
        GC.KeepAlive(this);
    }

    public void EmitVoice() {
        AppendStanza(m_voiEl, m_voiTsEl);
    }

    public void AddPeerNameForClip(string sval) {
        HtmlTemplateF.UpdateText(m_clipPeerNameEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPeerClip(string filename) {
        m_clipPeerLinkEl = HtmlTemplateF.UpdatePicture(m_clipPeerLinkEl, m_clipPeerLinkVidEl, filename);
        GC.KeepAlive(this);
    }

    public void AddMeClip(string filename) {
        m_clipMeEl = HtmlTemplateF.UpdatePicture(m_clipMeEl, m_clipMeVidEl, filename);
        GC.KeepAlive(this);
    }

    public void EmitClip() {
        AppendStanza(m_clipEl, m_clipTsEl);
    }

    /// <summary>
    /// A template missing from the file makes the Emit call do nothing, leaving m_currTs and
    /// m_listRef unchanged.
    /// </summary>
    private void AppendStanza(XmlElement stanza, XmlElement ts) {
        if (stanza != null) {
            if (ts != null) {
                // A nonzero time is formatted by Module1.hbt with '_' cast to sbyte as its second
                // argument; zero writes null. Example: StartMessageWithTimestamp(7), then
                // EmitText, then EmitFile gives the message the formatted 7 and the file null.
                ts.InnerText = m_currTs != 0 ? Module1.hbt((long) m_currTs, unchecked((sbyte) '_')) : null;
                // Resetting here means each timestamp is written once. A template without a
                // timestamp slot skips this reset and leaves the value for the next stanza.
                m_currTs = 0;
            }
            // Feeding the returned node back as the next reference chains successive emits onto
            // one position in the list.
            m_listRef = HtmlTemplateF.AppendStanza(m_listEl, stanza, m_listRef);
            GC.KeepAlive(this);
        }
    }
}
