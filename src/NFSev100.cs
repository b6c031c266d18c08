using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

/// <summary>
/// The national NFS-e API: JSON over HTTPS with the client certificate.
/// </summary>
public class NFSev100
{
    ClassBD1 BD1 = new ClassBD1();
    ClassXml Xml2 = new ClassXml();

    /// <summary>
    /// 201 sends the DPS, 203 asks the key of a DPS, 1203 fetches the NFSe, 204 sends an event.
    /// A JSON reply becomes XML in ret (without the type attributes), any other reply is handed on
    /// as text. 1 when the service answered, 0 (ret = the error) when it did not.
    /// </summary>
    public int Envio(int ctr, string url, X509Certificate2 cert, XmlDocument doc, ref string ret)
    {
        string body = null, id;
        url = url.TrimEnd('/');
        if(ctr == 201)
        {
            url += "/nfse";
            body = "{\"dpsXmlGZipB64\":\"" + BD1.CompactZipStr64(doc.OuterXml) + "\"}";
        }
        else if(ctr == 203)
        {
            id = Xml2.GetAtt1(doc, "infDPS", "Id", 0);
            url += "/dps/" + (id != "" ? id : Xml2.GetTag2(doc, "Id", 0));
        }
        else if(ctr == 1203)
            url += "/nfse/" + Xml2.GetTag2(doc, "chNFSe", 0);
        else
        {
            url += "/nfse/" + Xml2.GetTag2(doc, "chNFSe", 0) + "/eventos";
            body = "{\"pedidoRegistroEventoXmlGZipB64\":\"" + BD1.CompactZipStr64(doc.OuterXml) + "\"}";
        }

        HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
        rq.ClientCertificates.Add(cert);
        rq.Accept = "application/json";
        rq.Timeout = 60000;
        HttpWebResponse rs;
        try
        {
            if(body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(body);
                rq.Method = "POST";
                rq.ContentType = "application/json";
                using(Stream o = rq.GetRequestStream()) o.Write(b, 0, b.Length);
            }
            rs = (HttpWebResponse)rq.GetResponse();
        }
        catch(WebException e)
        {
            rs = e.Response as HttpWebResponse;
            if(rs == null) { ret = e.Message; return 0; }
        }

        MemoryStream ms = new MemoryStream();
        using(rs) rs.GetResponseStream().CopyTo(ms);
        try
        {
            XmlDocument x = new XmlDocument();
            x.Load(JsonReaderWriterFactory.CreateJsonReader(ms.ToArray(), XmlDictionaryReaderQuotas.Max));
            foreach(XmlElement e in x.SelectNodes("//*")) e.RemoveAllAttributes();
            ret = x.OuterXml;
        }
        catch(Exception)
        {
            ret = Encoding.UTF8.GetString(ms.ToArray());
        }
        return 1;
    }
}
