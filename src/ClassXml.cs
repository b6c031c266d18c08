/*
 * Reads elements by local name in any namespace and builds XML text by string concatenation. The
 * readers give "" when the element is absent, so callers test for "" instead of null.
 */
using System;
using System.Security;
using System.Xml;

/// <summary>
/// Tag reading by local name (index -1 is the last element) and XML text building.
/// </summary>
public class ClassXml
{
    /// <summary>
    /// Example: with three matches, i -1 gives index 2, and i 3 or -2 gives null.
    /// </summary>
    public XmlElement GetTag0(XmlDocument doc, string tag, int i)
    {
        XmlNodeList l = doc.GetElementsByTagName(tag, "*");
        if(i < 0) i = l.Count - 1;
        return (i >= 0 && i < l.Count ? (XmlElement)l[i] : null);
    }

    public string GetTag1(XmlDocument doc, string tag, int i)
    {
        XmlElement e = GetTag0(doc, tag, i);
        return (e == null ? "" : e.OuterXml);
    }

    public string GetTag2(XmlDocument doc, string tag, int i)
    {
        XmlElement e = GetTag0(doc, tag, i);
        return (e == null ? "" : e.InnerText);
    }

    public string GetAtt1(XmlDocument doc, string tag, string att, int i)
    {
        XmlElement e = GetTag0(doc, tag, i);
        return (e == null ? "" : e.GetAttribute(att));
    }

    public string fpXmlt1(string tag)
    {
        return "<" + tag + ">";
    }

    public string fpXmlt2(string tag)
    {
        return "</" + tag + ">";
    }

    public string fpXmlsa(string tag, string s)
    {
        // Escape turns <, >, &, quotes and apostrophes into entities.
        return fpXmlt1(tag) + SecurityElement.Escape(s) + fpXmlt2(tag);
    }

    public string fpXmlsC(string tag, string s)
    {
        return fpXmlt1(tag) + "<![CDATA[" + s + "]]>" + fpXmlt2(tag);
    }

    /// <summary>Every text file is written in UTF-8, so the declaration names UTF-8 for either flag.</summary>
    public string CabXml1Utf(int u)
    {
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
    }

    public string CabXml2NF1(string tag, int m, string versao)
    {
        // m 1 selects the MDF-e namespace; any other value selects NF-e.
        return "<" + tag + " versao=\"" + versao + "\" xmlns=\"http://www.portalfiscal.inf.br/" + (m == 1 ? "mdfe" : "nfe") + "\">";
    }
}
