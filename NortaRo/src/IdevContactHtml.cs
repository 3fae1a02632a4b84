/*
 * Fills a contact-card XML/HTML template: the name, organisation, logo and vCard slots are set in
 * place, and repeated field rows are emitted into a list. The constructor detaches the field-row
 * template from its list. Inside that row it detaches the plain-text, address and IM value
 * variants from their shared container. AddFIELD, AddADR and AddIMPP each set the field name,
 * insert one variant into the container, append the row through HtmlTemplateF.AppendStanza, then
 * remove that variant again, so every row starts empty. SaveToFile writes the finished document.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NortaRo;

public sealed unsafe class IdevContactHtml
{
    private XmlDocument m_doc;
    private XmlElement m_vcardEl;
    private XmlElement m_cardLogoEl;
    /// <summary>
    /// Starts equal to m_cardLogoEl. AddPHOTO replaces m_cardLogoEl with UpdatePicture's result,
    /// while this field keeps the original element.
    /// </summary>
    private XmlElement m_cardLogoImgEl;
    private XmlElement m_namesEl;
    private XmlElement m_namesNEl;
    private XmlElement m_namesFnEl;
    private XmlElement m_namesOrgEl;
    private XmlElement m_namesTitleEl;
    /// <summary>
    /// Parent of the field-row template. Together with m_listRef, which is advanced by each
    /// appended row, it marks where rows are inserted.
    /// </summary>
    private XmlNode m_listEl;
    private XmlNode m_listRef;
    private XmlElement m_fieldEl;
    private XmlElement m_fnameEl;
    /// <summary>
    /// Container inside the row that holds one value variant at a time. m_fvalueRef is the
    /// reference node for inserting into it.
    /// </summary>
    private XmlNode m_fvalueEl;
    private XmlNode m_fvalueRef;
    private XmlElement m_ftextEl;
    private XmlElement m_adrEl;
    private XmlElement m_adrStreetEl;
    private XmlElement m_adrCityEl;
    private XmlElement m_adrZipEl;
    private XmlElement m_adrStateEl;
    private XmlElement m_adrCountryEl;
    private XmlElement m_imppEl;
    private XmlElement m_imppUserEl;
    private XmlElement m_imppServiceEl;

    public IdevContactHtml(string tpl) 
    {
    	var doc = new XmlDocument();
        doc.Load(tpl);
        m_doc = doc;
        m_vcardEl = HtmlTemplateF.SelectElDropId(doc, ".//*[@dd-id='vcard-file']");

        XmlElement adrEl;
        XmlElement fieldEl;
        XmlElement imppEl;
        XmlElement logoEl;
        XmlElement namesEl;
        logoEl = HtmlTemplateF.SelectElDropId(doc, ".//*[@dd-id='card-logo']");
        m_cardLogoEl = logoEl;
        m_cardLogoImgEl = logoEl;
        namesEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='names']");
        m_namesEl = namesEl;
        if (namesEl != null) {
			m_namesNEl = HtmlTemplateF.SelectElDropId(namesEl, ".//*[@dd-id='names-N']");
			m_namesFnEl = HtmlTemplateF.SelectElDropId(m_namesEl, ".//*[@dd-id='names-FN']");
			m_namesOrgEl = HtmlTemplateF.SelectElDropId(m_namesEl, ".//*[@dd-id='names-ORG']");
			m_namesTitleEl = HtmlTemplateF.SelectElDropId(m_namesEl, ".//*[@dd-id='names-TITLE']");
		}
		// The row template's parent and previous sibling are saved before the template is removed,
		// so emitted rows go back at that spot.
		fieldEl = HtmlTemplateF.SelectElDropId(doc, "//*[@dd-id='field']");
		m_fieldEl = fieldEl;
		if (fieldEl != null) {
			m_listEl = fieldEl.ParentNode;
			m_listRef = m_fieldEl.PreviousSibling;
			m_listEl.RemoveChild(m_fieldEl);
			m_fnameEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-name']");
			XmlElement ftextEl;
			ftextEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-text']");
			m_ftextEl = ftextEl;
			if (ftextEl != null) {
				// The text variant is detached from its container in the same way. That container
				// is also used for the address and IM variants.
				m_fvalueEl = ftextEl.ParentNode;
				m_fvalueRef = m_ftextEl.PreviousSibling;
				m_fvalueEl.RemoveChild(m_ftextEl);
			}
			adrEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-ADR']");
			m_adrEl = adrEl;
			if (adrEl != null) {
				// The variant is removed from m_fvalueEl, which is set only from the text
				// variant's parent, so the template must keep the address variant in that same
				// container.
				m_fvalueEl.RemoveChild(adrEl);
				m_adrStreetEl = HtmlTemplateF.SelectElDropId(m_adrEl, ".//*[@dd-id='adr-street']");
				m_adrCityEl = HtmlTemplateF.SelectElDropId(m_adrEl, ".//*[@dd-id='adr-city']");
				m_adrZipEl = HtmlTemplateF.SelectElDropId(m_adrEl, ".//*[@dd-id='adr-zip']");
				m_adrStateEl = HtmlTemplateF.SelectElDropId(m_adrEl, ".//*[@dd-id='adr-state']");
				m_adrCountryEl = HtmlTemplateF.SelectElDropId(m_adrEl, ".//*[@dd-id='adr-country']");
			}
			imppEl = HtmlTemplateF.SelectElDropId(m_fieldEl, ".//*[@dd-id='field-IMPP']");
			m_imppEl = imppEl;
			if (imppEl != null) {
				m_fvalueEl.RemoveChild(imppEl);
				m_imppUserEl = HtmlTemplateF.SelectElDropId(m_imppEl, ".//*[@dd-id='impp-userid']");
				m_imppServiceEl = HtmlTemplateF.SelectElDropId(m_imppEl, ".//*[@dd-id='impp-imservice']");
			}
		}
		GC.KeepAlive(this);
    }

    public void SaveToFile(string path) {
        m_doc.Save(path);
        GC.KeepAlive(this);
    }

    public void AddVcard(string filename) {
        HtmlTemplateF.UpdateAttachment(m_vcardEl, filename, filename);
        GC.KeepAlive(this);
    }

    public void StartContact() {
    }

    public void EndContact() {
    }

    /// <summary>
    /// Null or empty parts are skipped and the rest are joined with single spaces. Example: prefix
    /// 'Dr', first 'A', middle '', last 'B', suffix null gives 'Dr A B'; all empty gives null.
    /// </summary>
    public void AddN(string prefix, string first, string middle, string last, string suffix) {
        var parts = new List<string>(5);
        if (!string.IsNullOrEmpty(prefix)) {
        	parts.Add(prefix);
        }
        if (!string.IsNullOrEmpty(first)) {
        	parts.Add(first);
        }
        if (!string.IsNullOrEmpty(middle)) {
        	parts.Add(middle);
        }
        if (!string.IsNullOrEmpty(last)) {
        	parts.Add(last);
        }
        if (!string.IsNullOrEmpty(suffix)) {
        	parts.Add(suffix);
        }
        string sval = parts.Count > 0? string.Join(' ', parts) : null;
        HtmlTemplateF.UpdateText(m_namesNEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPHOTO(string filename) {
        m_cardLogoEl = HtmlTemplateF.UpdatePicture(m_cardLogoEl, m_cardLogoImgEl, filename);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Builds the same space-joined name from three parts and adds it as a field row. AddFIELD
    /// drops the row when every part is empty.
    /// </summary>
    public void AddPhoneticN(string first, string middle, string last) {
        var parts = new List<string>(3);
        if (!string.IsNullOrEmpty(first)) {
        	parts.Add(first);
        }
        if (!string.IsNullOrEmpty(middle)) {
        	parts.Add(middle);
        }
        if (!string.IsNullOrEmpty(last)) {
        	parts.Add(last);
        }
        string sval = parts.Count > 0? string.Join(' ', parts) : null;
        AddFIELD("Phonetic name", sval);
    }

    public void AddFN(string sval) {
        HtmlTemplateF.UpdateText(m_namesFnEl, sval);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// The title slot is set from title alone. Company and department are joined with ' / ': 'X'
    /// and 'Y' give 'X / Y', and only 'Y' gives 'Y'.
    /// </summary>
    public void AddORG(string company, string department, string title) {
        HtmlTemplateF.UpdateText(m_namesTitleEl, title);
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(company)) {
        	parts.Add(company);
        }
        if (!string.IsNullOrEmpty(department)) {
        	parts.Add(department);
        }
        string sval = parts.Count > 0? string.Join(" / ", parts) : null;
        HtmlTemplateF.UpdateText(m_namesOrgEl, sval);
        GC.KeepAlive(this);
    }

    public void AddPhoneticORG(string company) {
        AddFIELD("Phonetic company", company);
    }

    /// <summary>
    /// Skipped when the template has no text variant or the value is null or empty, so no row with
    /// an empty value is emitted.
    /// </summary>
    public void AddFIELD(string fieldName, string fieldValue) {
        if (m_ftextEl != null && !string.IsNullOrEmpty(fieldValue)) {
            HtmlTemplateF.UpdateText(m_fnameEl, fieldName);
            HtmlTemplateF.UpdateText(m_ftextEl, fieldValue);

            // The value goes into the container first, then the whole row is appended. Removing
            // the node this first call returned empties the container again for the next field.
            var innerRef = HtmlTemplateF.AppendStanza(m_fvalueEl, m_ftextEl, m_fvalueRef);
            m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_fieldEl, m_listRef);
            m_fvalueEl.RemoveChild(innerRef);
            GC.KeepAlive(this);
        } else {
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Unlike AddFIELD, empty values are not filtered: a row is appended whenever the template has
    /// an address variant.
    /// </summary>
    public void AddADR(string fieldName, string street, string city, string zip, string state, string country) {
        if (m_adrEl != null) {
            HtmlTemplateF.UpdateText(m_fnameEl, fieldName);
            HtmlTemplateF.UpdateText(m_adrStreetEl, street);
            HtmlTemplateF.UpdateText(m_adrCityEl, city);
            HtmlTemplateF.UpdateText(m_adrZipEl, zip);
            HtmlTemplateF.UpdateText(m_adrStateEl, state);
            HtmlTemplateF.UpdateText(m_adrCountryEl, country);

            var innerRef = HtmlTemplateF.AppendStanza(m_fvalueEl, m_adrEl, m_fvalueRef);
            m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_fieldEl, m_listRef);
            m_fvalueEl.RemoveChild(innerRef);
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Follows the same three steps as AddADR, using the IM variant and its user and service slots.
    /// </summary>
    public void AddIMPP(string fieldName, string user, string service) {
        if (m_imppEl != null) {
            HtmlTemplateF.UpdateText(m_fnameEl, fieldName);
            HtmlTemplateF.UpdateText(m_imppUserEl, user);
            HtmlTemplateF.UpdateText(m_imppServiceEl, service);

            var innerRef = HtmlTemplateF.AppendStanza(m_fvalueEl, m_imppEl, m_fvalueRef);
            m_listRef = HtmlTemplateF.AppendStanza(m_listEl, m_fieldEl, m_listRef);
            m_fvalueEl.RemoveChild(innerRef);
            GC.KeepAlive(this);
        }
    }
}
