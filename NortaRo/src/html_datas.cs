/*
 * Fills HTML templates, loaded as XML, for journal entries, wallet cards and notes. Each
 * constructor finds elements marked with dd-id attributes. Repeating parts are detached from the
 * document and kept as prototypes, together with their parent and the sibling in front of them.
 * Each Add call fills the prototype or the new node and passes it to AppendStanza, which returns a
 * node. That node becomes the reference for the next call, so entries follow each other in call
 * order. SaveToFile writes the document, and only what was appended to the document reaches the
 * file.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NortaRo;

public sealed partial class IdevJournalHtml
{
	private XmlDocument m_doc;
	private XmlElement m_timestampEl;
	/// <summary>
	/// The parent that receives title stanzas. The matching Ref field starts as the sibling in
	/// front of the prototype and then follows the last stanza appended.
	/// </summary>
	private XmlNode m_titleListEl;
	private XmlNode m_titleListRef;
	private XmlElement m_titleEl;
	private XmlNode m_contentListEl;
	private XmlNode m_contentListRef;
	private XmlElement m_contentEl;
	private XmlNode m_attListEl;
	private XmlNode m_attListRef;
	private XmlElement m_fileEl;
	private XmlElement m_fileLinkEl;
	private XmlElement m_fileThumbEl;
	private XmlElement m_fileThumbImgEl;
	/// <summary>
	/// Set by EmitPlace. SaveToFile drops the places section when no place row was ever emitted.
	/// </summary>
	private bool m_hasPlaces;
	private XmlElement m_placesEl;
	private XmlNode m_placesListEl;
	private XmlNode m_placesListRef;
	private XmlElement m_placeEl;
	private XmlElement m_placeLocationEl;
	private XmlElement m_placeTimeEl;
	private XmlElement m_placeAddressEl;

	/// <summary>
	/// A pending alignment class. It is used by the next AddTitle, and both AddTitle and AddContent
	/// clear it.
	/// </summary>
	private string m_align;

	public IdevJournalHtml(string tpl)
	{
		XmlDocument doc = new XmlDocument();
		doc.Load(tpl);
		m_doc = doc;
		// The timestamp element stays in the document and is filled in place. It is not a
		// prototype.
		m_timestampEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='timestamp']");
		XmlElement titleEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='title-part']");
		m_titleEl = titleEl;
		if (titleEl != null)
		{
			m_titleListEl = m_titleEl.ParentNode;
			m_titleListRef = m_titleEl.PreviousSibling;
			// The prototype is taken out of the document, so an entry with no titles leaves none.
			m_titleListEl.RemoveChild(m_titleEl);
		}
		XmlElement contentEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='content']");
		m_contentEl = contentEl;
		if (contentEl != null)
		{
			m_contentListEl = contentEl.ParentNode;
			m_contentListRef = m_contentEl.PreviousSibling;
			m_contentListEl.RemoveChild(m_contentEl);
		}
		XmlElement fileEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='file']");
		m_fileEl = fileEl;
		if (fileEl != null)
		{
			m_attListEl = fileEl.ParentNode;
			m_attListRef = m_fileEl.PreviousSibling;
			m_attListEl.RemoveChild(m_fileEl);
			m_fileLinkEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-link']");
			XmlElement thumbEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-thumb']");
			// Both fields start as the same element. UpdatePicture's result replaces m_fileThumbEl
			// on each attachment, while m_fileThumbImgEl keeps the first element.
			m_fileThumbImgEl = thumbEl;
			m_fileThumbEl = thumbEl;
		}
		m_placesEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='places']");
		m_hasPlaces = false;
		XmlElement placeEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='place-row']");
		m_placeEl = placeEl;
		if (placeEl != null)
		{
			m_placesListEl = m_placeEl.ParentNode;
			m_placesListRef = m_placeEl.PreviousSibling;
			m_placesListEl.RemoveChild(m_placeEl);
			m_placeLocationEl = HtmlTemplateF.SelectElDropId(m_placeEl, ".//*[@dd-id='place-location']");
			m_placeTimeEl = HtmlTemplateF.SelectElDropId(m_placeEl, ".//*[@dd-id='place-time']");
			m_placeAddressEl = HtmlTemplateF.SelectElDropId(m_placeEl, ".//*[@dd-id='place-address']");
		}
		// Collects the class names set by the Mark methods until the next title or content is
		// added.
		m_styles = new List<string>();
	}

	public void SaveToFile(string path)
	{
		// Removing the unused places section is done here, at save time, because rows can be
		// emitted up to the last moment.
		if (!m_hasPlaces)
		{
			XmlElement placesEl = m_placesEl;
			if (placesEl != null)
			{
				placesEl.ParentNode.RemoveChild(m_placesEl);
			}
		}
		m_doc.Save(path);
		GC.KeepAlive(this);
	}

	public void MarkBold()
	{
		m_styles.Add("bold-part");
		GC.KeepAlive(this);
	}

	public void MarkItalic()
	{
		m_styles.Add("italic-part");
		GC.KeepAlive(this);
	}

	public void MarkUnderline()
	{
		m_styles.Add("underline-part");
		GC.KeepAlive(this);
	}

	public void MarkStrikeout()
	{
		m_styles.Add("strikeout-part");
		GC.KeepAlive(this);
	}

	public void AlignRight()
	{
		m_align = "right-part";
	}

	public void AlignCenter()
	{
		m_align = "center-part";
	}

	public void AlignJustify()
	{
		m_align = "justify-part";
	}

	public void AddTimestamp(string sval)
	{
		HtmlTemplateF.UpdateText(m_timestampEl, sval);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Creates a new title stanza and sets its text. Its class holds the pending styles, with the
	/// alignment last. For example, MarkBold, AlignCenter and then AddTitle give class "bold-part
	/// center-part".
	/// </summary>
	public void AddTitle(string sval)
	{
		XmlElement titleEl = m_titleEl;
		if (titleEl != null)
		{
			XmlNode stanza = HtmlTemplateF.AppendStanza(m_titleListEl, titleEl, m_titleListRef);
			m_titleListRef = stanza;
			titleEl = (XmlElement)stanza;
			HtmlTemplateF.UpdateText(titleEl, sval);
			// With no styles and no alignment, the class attribute is removed so the stanza
			// carries no template class.
			if (m_styles.Count == 0 && m_align == null)
			{
				titleEl.RemoveAttribute("class");
			}
			else
			{
				if (m_align != null)
				{
					m_styles.Add(m_align);
				}
				string classes = string.Join(' ', m_styles.ToArray());
				titleEl.SetAttribute("class", classes);
			}
			// Styles and alignment apply to one stanza only. They are reset here so the next one
			// starts plain.
			m_styles.Clear();
			m_align = null;
		}
	}

	public void AddContent(string sval)
	{
		XmlElement contentEl = m_contentEl;
		if (contentEl != null)
		{
			XmlNode stanza = HtmlTemplateF.AppendStanza(m_contentListEl, contentEl, m_contentListRef);
			m_contentListRef = stanza;
			contentEl = (XmlElement)stanza;
			HtmlTemplateF.UpdateText(contentEl, sval);
			// Only the Mark styles become classes here. m_align is cleared below but not added.
			if (m_styles.Count == 0)
			{
				contentEl.RemoveAttribute("class");
			}
			else
			{
				string classes = string.Join(' ', m_styles.ToArray());
				contentEl.SetAttribute("class", classes);
			}
			m_styles.Clear();
			m_align = null;
		}
	}

	/// <summary>
	/// Fills the prototype's link and thumbnail first, then appends it, so each attachment takes on
	/// the values set just before.
	/// </summary>
	public void AddAttachment(string attFile, string attName, string thumb)
	{
		HtmlTemplateF.UpdateAttachment(m_fileLinkEl, attFile, attName);
		m_fileThumbEl = HtmlTemplateF.UpdatePicture(m_fileThumbEl, m_fileThumbImgEl, thumb);
		m_attListRef = HtmlTemplateF.AppendStanza(m_attListEl, m_fileEl, m_attListRef);
		GC.KeepAlive(this);
	}

	public void AddPlaceLatitude(double lat, double lon, string link)
	{
		if (m_placeLocationEl != null)
		{
			// Each coordinate is written with five decimals, so 48.8584 and 2.2945 become 48.85840
			// and 2.29450, using the current culture's separator.
			string sval = string.Format("{0:F5}, {1:F5}", lat, lon);
			HtmlTemplateF.UpdateText(m_placeLocationEl, sval);
			// A null link removes any href left by the previous place.
			if (link != null)
			{
				m_placeLocationEl.SetAttribute("href", link);
			}
			else
			{
				m_placeLocationEl.RemoveAttribute("href");
			}
			GC.KeepAlive(this);
		}
	}

	public void AddPlaceCity(string city, string name)
	{
		if (m_placeAddressEl != null)
		{
			// Null counts as empty. If the name already contains the city, the name alone is
			// shown. City "Paris" with name "Louvre" gives "Paris Louvre", but with name "Paris
			// Louvre" it gives just "Paris Louvre". If the city contains the name, as with city
			// "Paris Centre" and name "Paris", the city alone is shown.
			string cityText = (string.IsNullOrEmpty(city) ? string.Empty : city);
			string nameText = (string.IsNullOrEmpty(name) ? string.Empty : name);
			string sval;
			if (cityText.Length > 0 && !nameText.Contains(cityText))
			{
				sval = ((nameText.Length != 0 && !cityText.Contains(nameText)) ? string.Format("{0} {1}", cityText, nameText) : cityText);
			}
			else
			{
				sval = nameText;
			}
			HtmlTemplateF.UpdateText(m_placeAddressEl, sval);
			GC.KeepAlive(this);
		}
	}

	public void AddPlaceTimeStart(double startTs, double endTs)
	{
		XmlElement placeTimeEl = m_placeTimeEl;
		if (placeTimeEl == null)
		{
			return;
		}
		// A value of 0.0 counts as missing. If both are missing the text is cleared. If only one
		// is missing the other takes its place, and the time is shown as a single moment.
		if (startTs == 0.0)
		{
			if (endTs == 0.0)
			{
				HtmlTemplateF.UpdateText(placeTimeEl, "");
				GC.KeepAlive(this);
				return;
			}
			startTs = endTs;
		}
		else if (endTs == 0.0)
		{
			endTs = startTs;
		}
		// lmt's results are used as Unix seconds by FromUnixTimeSeconds below. Equal seconds print
		// one "G" value.
		long startSeconds = Module1.lmt(startTs);
		long endSeconds = Module1.lmt(endTs);
		if (startSeconds == endSeconds)
		{
			string sval = Module1.hbs(startSeconds, "G");
			HtmlTemplateF.UpdateText(m_placeTimeEl, sval);
			GC.KeepAlive(this);
			return;
		}
		DateTimeOffset startLocal = DateTimeOffset.FromUnixTimeSeconds(startSeconds).ToLocalTime();
		DateTimeOffset endLocal = DateTimeOffset.FromUnixTimeSeconds(endSeconds).ToLocalTime();
		string startText = Module1.hbs(startSeconds, "G");
		// When both ends fall on the same local date, the end is printed with "t" so the date is
		// not repeated. Otherwise both ends use "G".
		string endText = ((!(startLocal.Date == endLocal.Date)) ? Module1.hbs(endSeconds, "G") : Module1.hbs(endSeconds, "t"));
		string rangeText = $"{startText} - {endText}";
		HtmlTemplateF.UpdateText(m_placeTimeEl, rangeText);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Appends a row built from the location, address and time values set since the last row, and
	/// marks the places section as used.
	/// </summary>
	public void EmitPlace()
	{
		XmlElement placeEl = m_placeEl;
		if (placeEl != null)
		{
			m_hasPlaces = true;
			m_placesListRef = HtmlTemplateF.AppendStanza(m_placesListEl, placeEl, m_placesListRef);
			GC.KeepAlive(this);
		}
	}
}

/// <summary>
/// Wallet cards. Fields are appended inside the card prototype. EndCard then appends the card and
/// removes those fields again.
/// </summary>
public sealed class IdevWalletHtml
{
	private XmlDocument m_doc;
	private XmlNode m_listEl;
	private XmlNode m_listRef;
	private XmlElement m_cardEl;
	private XmlElement m_cardLogoEl;
	private XmlElement m_cardLogoImgEl;
	private XmlNode m_cardListEl;
	private XmlNode m_cardListRef;
	/// <summary>
	/// The sibling that stood before the field prototype. EndCard stops removing fields when it
	/// gets back to it.
	/// </summary>
	private XmlNode m_cardListOrigRef;
	private XmlElement m_fieldEl;
	private XmlElement m_fieldLabelEl;
	private XmlElement m_fieldValueEl;

	public IdevWalletHtml(string tpl)
	{
		XmlDocument doc = new XmlDocument();
		doc.Load(tpl);
		m_doc = doc;
		XmlElement cardEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='card']");
		m_cardEl = cardEl;
		if (cardEl != null)
		{
			m_listEl = m_cardEl.ParentNode;
			m_listRef = m_cardEl.PreviousSibling;
			m_listEl.RemoveChild(m_cardEl);
			XmlElement logoEl = HtmlTemplateF.SelectElDropId(m_cardEl, ".//*[@dd-id='card-logo']");
			m_cardLogoImgEl = logoEl;
			m_cardLogoEl = logoEl;
			XmlElement fieldEl = HtmlTemplateF.SelectElDropId(m_cardEl, ".//*[@dd-id='card-field']");
			m_fieldEl = fieldEl;
			if (fieldEl != null)
			{
				m_cardListEl = m_fieldEl.ParentNode;
				XmlNode previousSibling = m_fieldEl.PreviousSibling;
				m_cardListRef = previousSibling;
				m_cardListOrigRef = previousSibling;
				m_cardListEl.RemoveChild(m_fieldEl);
				m_fieldLabelEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-label']");
				m_fieldValueEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-value']");
			}
		}
		GC.KeepAlive(this);
	}

	public void SaveToFile(string path)
	{
		m_doc.Save(path);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// Nothing has to happen when a card begins. All per-card work is done in AddField and EndCard.
	/// </summary>
	public void StartCard()
	{
	}

	public void EndCard()
	{
		// The card is appended while it still holds its fields. The loop then walks back by
		// PreviousSibling from the last field added and removes each one, so the next card starts
		// with no fields.
		m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_cardEl, m_listRef);
		while (m_cardListRef != m_cardListOrigRef)
		{
			XmlNode previousSibling = m_cardListRef.PreviousSibling;
			m_cardListEl.RemoveChild(m_cardListRef);
			m_cardListRef = previousSibling;
		}
	}

	public void AddLogo(string filename)
	{
		// The logo is not reset by EndCard, so a card without AddLogo takes the picture from the
		// last logo set.
		m_cardLogoEl = HtmlTemplateF.UpdatePicture(m_cardLogoEl, m_cardLogoImgEl, filename);
		GC.KeepAlive(this);
	}

	/// <summary>
	/// The label and value are written into the field prototype and then appended after the last
	/// field of this card.
	/// </summary>
	public void AddField(string label, string sval)
	{
		HtmlTemplateF.UpdateText(m_fieldLabelEl, label);
		HtmlTemplateF.UpdateText(m_fieldValueEl, sval);
		m_cardListRef = HtmlTemplateF.AppendStanza(m_cardListEl, m_fieldEl, m_cardListRef);
		GC.KeepAlive(this);
	}
}

public sealed class IdevNoteHtml
{
	private XmlDocument m_doc;
	private XmlElement m_titleEl;
	private XmlElement m_plainTextEl;
	private XmlNode m_listEl;
	private XmlNode m_listRef;
	private XmlElement m_fileEl;
	private XmlElement m_fileLinkEl;
	private XmlElement m_fileThumbEl;
	private XmlElement m_fileThumbImgEl;
	private XmlElement m_missEl;
	private XmlElement m_missNameEl;
	private XmlElement m_missThumbEl;
	private XmlElement m_missThumbImgEl;

	/// <summary>
	/// Note pages. Attachments and missed entries share the file prototype's parent and one moving
	/// reference, so they appear in the order they were added.
	/// </summary>
	public IdevNoteHtml(string tpl)
	{
		XmlDocument doc = new XmlDocument();
		doc.Load(tpl);
		m_doc = doc;
		m_titleEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='title']");
		m_plainTextEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='plain-text']");
		XmlElement fileEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='file']");
		m_fileEl = fileEl;
		if (fileEl != null)
		{
			m_fileLinkEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-link']");
			XmlElement thumbEl = HtmlTemplateF.SelectElDropId(m_fileEl, ".//*[@dd-id='file-thumb']");
			m_fileThumbImgEl = thumbEl;
			m_fileThumbEl = thumbEl;
			m_listEl = m_fileEl.ParentNode;
			m_listRef = m_fileEl.PreviousSibling;
			m_listEl.RemoveChild(m_fileEl);
		}
		// Unlike the file prototype, the missed prototype is not taken out of its parent here.
		XmlElement missEl = HtmlTemplateF.SelectElDropIdUnlink(doc, "//*[@dd-id='missed']");
		m_missEl = missEl;
		if (missEl != null)
		{
			m_missNameEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-name']");
			XmlElement missThumbEl = HtmlTemplateF.SelectElDropId(m_missEl, ".//*[@dd-id='missed-thumb']");
			m_missThumbImgEl = missThumbEl;
			m_missThumbEl = missThumbEl;
		}
		GC.KeepAlive(this);
	}

	public void SaveToFile(string path)
	{
		m_doc.Save(path);
		GC.KeepAlive(this);
	}

	public void AddTitle(string sval)
	{
		HtmlTemplateF.UpdateText(m_titleEl, sval);
		GC.KeepAlive(this);
	}

	public void AddPlainText(string sval)
	{
		HtmlTemplateF.UpdateText(m_plainTextEl, sval);
		GC.KeepAlive(this);
	}

	public void AddAttachment(string href, string title, string thumb)
	{
		HtmlTemplateF.UpdateAttachment(m_fileLinkEl, href, title);
		m_fileThumbEl = HtmlTemplateF.UpdatePicture(m_fileThumbEl, m_fileThumbImgEl, thumb);
		m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_fileEl, m_listRef);
		GC.KeepAlive(this);
	}

	public void AddMissed(string name, string thumb)
	{
		// m_listEl is null when the template has no file element, and the missed entry is appended
		// there too.
		HtmlTemplateF.UpdateText(m_missNameEl, name);
		m_missThumbEl = HtmlTemplateF.UpdatePicture(m_missThumbEl, m_missThumbImgEl, thumb);
		m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_missEl, m_listRef);
		GC.KeepAlive(this);
	}
}
