// Stand-in for the services that can't be reached here: the tax web services (NF-e, NFC-e and MDF-e
// by SOAP 1.2, the national NFS-e by JSON) and the vendor's licence and file-area services. It is
// not the real services: it checks the signatures, authorizes, keeps and answers from what it was
// sent, in the folder given on its command line. The licence service always refuses.
// Use: mono Stubs.exe FOLDER [PORT]   (PORT 8409, as in stubs/WebServ.txt)
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

static class Stubs
{
    static string Dir, TpAmb;
    static readonly Encoding Utf8 = new UTF8Encoding(false);

    static void Main(string[] args)
    {
        Dir = args[0];
        foreach(string d in new[] { "nfe", "dfe", "rec", "mdfe", "nfse", "dps", "area" })
            Directory.CreateDirectory(Path.Combine(Dir, d));
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://*:" + (args.Length > 1 ? args[1] : "8409") + "/");
        l.Start();
        Console.WriteLine("Stubs: " + l.Prefixes.First());
        while(true)
        {
            HttpListenerContext c = l.GetContext();
            try { Handle(c); }
            catch(Exception e) { Reply(c, 500, "text/plain", e.ToString()); }
        }
    }

    static void Handle(HttpListenerContext c)
    {
        string body = new StreamReader(c.Request.InputStream, Utf8).ReadToEnd();
        string ct = c.Request.ContentType ?? "";
        if(ct.Contains("soap"))
            Reply(c, 200, "application/soap+xml; charset=utf-8", Soap(body, ct));
        else
            Nfse(c, c.Request.HttpMethod, c.Request.Url.AbsolutePath, body);
    }

    static void Reply(HttpListenerContext c, int status, string type, string s)
    {
        byte[] b = Utf8.GetBytes(s);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    // SOAP: the message is the body's element (or the gzip base64 text of mdfeDadosMsg); the reply
    // goes in the result element that the client's method expects.
    static string Soap(string body, string ct)
    {
        XmlDocument env = new XmlDocument();
        env.LoadXml(body);
        XmlElement op = (XmlElement)env.DocumentElement.GetElementsByTagName("Body", "*")[0].FirstChild;
        string ns = op.NamespaceURI;
        string method = ct.Substring(ct.IndexOf("action=")).Trim('"', ';', ' ');
        method = method.Substring(method.LastIndexOf('/') + 1).TrimEnd('"');
        string r;
        if(op.LocalName == "AutClient1")
            r = "<Aut><Dat>" + DateTime.Now.ToString("yyyy-MM-dd") + "</Dat><Msg>Código " + SecurityElement.Escape(Tag(op, "Code")) + " não autorizado.</Msg></Aut>";
        else if(op.LocalName == "AreaClient1")
            r = Area(op);
        else
        {
            XmlDocument m = new XmlDocument();
            XmlNode x = op.SelectSingleNode("descendant::*[starts-with(namespace-uri(), 'http://www.portalfiscal.inf.br/') and not(contains(namespace-uri(), '/wsdl/'))]");
            m.LoadXml(x != null ? x.OuterXml : Gunzip(op.InnerText));
            r = Service(m);
        }
        if(op.LocalName == "nfeDadosMsg")
            r = "<nfeResultMsg xmlns=\"" + ns + "\">" + r + "</nfeResultMsg>";
        else if(op.LocalName == method)
            r = "<" + method + "Response xmlns=\"" + ns + "\"><" + method + "Result>" + r + "</" + method + "Result></" + method + "Response>";
        else
            r = "<" + method + "Result xmlns=\"" + ns + "\">" + r + "</" + method + "Result>";
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>"
            + r + "</soap:Body></soap:Envelope>";
    }

    static string Area(XmlElement op)
    {
        string name = Tag(op, "Fna2");
        if(name == "") return "<Area><Ret>0</Ret><Msg>Nome do arquivo não informado.</Msg></Area>";
        string f = Path.Combine(Dir, "area", Tag(op, "Corp"), name);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, Tag(op, "File"), Utf8);
        return "<Area><Ret>1</Ret></Area>";
    }

    static string Service(XmlDocument m)
    {
        XmlElement root = m.DocumentElement;
        string name = root.LocalName, mdfe = (name.Contains("MDFe") ? "MDF-e" : "NF-e");
        TpAmb = Tag(root, "tpAmb");
        foreach(XmlElement sig in m.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            if(!Verify(m, sig))
                return Ret(root, "297", "Rejeição: Assinatura difere do calculado", "");
        switch(name)
        {
            case "enviNFe":
            case "MDFe":
                string prots = "";
                foreach(XmlElement d in name == "MDFe" ? new[] { root } : root.GetElementsByTagName("NFe", "*").Cast<XmlElement>().ToArray())
                    prots += Authorize(d);
                if(name == "MDFe" || Tag(root, "indSinc") == "1")
                    return Ret(root, name == "MDFe" ? "100" : "104", name == "MDFe" ? "Autorizado o uso do MDF-e" : "Lote processado", prots);
                string nRec = Seq();
                File.WriteAllText(Path.Combine(Dir, "rec", nRec + ".xml"), prots, Utf8);
                return Ret(root, "103", "Lote recebido com sucesso", "<infRec><nRec>" + nRec + "</nRec><tMed>1</tMed></infRec>");
            case "consReciNFe":
                string rec = Path.Combine(Dir, "rec", Path.GetFileName(Tag(root, "nRec")) + ".xml");
                if(!File.Exists(rec)) return Ret(root, "106", "Lote não localizado", "");
                return Ret(root, "104", "Lote processado", "<nRec>" + Tag(root, "nRec") + "</nRec>" + File.ReadAllText(rec, Utf8));
            case "consSitNFe":
            case "consSitMDFe":
                string ch = Key(root), f = Doc(mdfe, ch);
                if(!File.Exists(f)) return Ret(root, "217", "Rejeição: " + mdfe + " não consta na base de dados da SEFAZ", "");
                string prot = Load(f).DocumentElement.LastChild.OuterXml;
                if(File.Exists(f + ".can")) return Ret(root, "101", "Cancelamento de " + mdfe + " homologado", prot);
                return Ret(root, "100", "Autorizado o uso " + (mdfe == "MDF-e" ? "do " : "da ") + mdfe, prot);
            case "envEvento":
            case "eventoMDFe":
                string evs = "";
                foreach(XmlElement ev in name == "eventoMDFe" ? new[] { root } : root.GetElementsByTagName("evento", "*").Cast<XmlElement>().ToArray())
                    evs += Evento(ev, mdfe);
                return (name == "eventoMDFe" ? evs : Ret(root, "128", "Lote de evento processado", evs));
            case "inutNFe":
                string echo = "";
                foreach(string t in new[] { "cUF", "ano", "CNPJ", "mod", "serie", "nNFIni", "nNFFin" })
                    echo += "<" + t + ">" + Tag(root, t) + "</" + t + ">";
                return Ret(root, "102", "Inutilização de número homologado", echo + "<nProt>" + Seq() + "</nProt>", "infInut");
            case "consStatServ":
            case "consStatServMDFe":
                return Ret(root, "107", "Serviço em Operação", "<tMed>1</tMed>");
            case "distDFeInt":
                return Dist(root);
        }
        return Ret(root, "225", "Rejeição: Falha no Schema XML", "");
    }

    // A document: 100 and kept, 204 when its key was authorized before, 394 for an NFC-e without QR code.
    static string Authorize(XmlElement d)
    {
        bool m58 = d.LocalName == "MDFe";
        // In this stub the key is cut from the Id attribute without checking its check digit,
        // unlike SEFAZ, which rejects an access key whose check digit is wrong.
        string ch = ((XmlElement)d.GetElementsByTagName(m58 ? "infMDFe" : "infNFe", "*")[0]).GetAttribute("Id").Substring(m58 ? 4 : 3);
        string extra = (m58 ? "<chMDFe>" : "<chNFe>") + ch + (m58 ? "</chMDFe>" : "</chNFe>") + "<digVal>" + Tag(d, "DigestValue") + "</digVal>";
        string f = Doc(m58 ? "MDF-e" : "NF-e", ch), prot;
        if(!m58 && Tag(d, "mod") == "65" && Tag(d, "qrCode") == "")
            return Ret(d, "394", "Rejeição: Nota Fiscal sem a informação do QR-Code", extra, "infProt", "protNFe");
        if(File.Exists(f))
            return Ret(d, "204", "Rejeição: Duplicidade de " + (m58 ? "MDF-e" : "NF-e"), extra, "infProt", m58 ? "protMDFe" : "protNFe");
        prot = Ret(d, "100", (m58 ? "Autorizado o uso do MDF-e" : "Autorizado o uso da NF-e"), extra + "<nProt>" + Seq() + "</nProt>", "infProt", m58 ? "protMDFe" : "protNFe");
        string proc = "<" + (m58 ? "mdfeProc" : "nfeProc") + " xmlns=\"" + d.NamespaceURI + "\">" + d.OuterXml + prot + "</" + (m58 ? "mdfeProc" : "nfeProc") + ">";
        File.WriteAllText(f, proc, Utf8);
        if(!m58) Keep(proc, Load(f));
        return prot;
    }

    // An event: 135 on an authorized key (110111 cancels it), 217 else.
    static string Evento(XmlElement ev, string mdfe)
    {
        string ch = Key(ev), f = Doc(mdfe, ch), tp = Tag(ev, "tpEvento");
        string extra = "<" + (mdfe == "MDF-e" ? "chMDFe" : "chNFe") + ">" + ch + "</" + (mdfe == "MDF-e" ? "chMDFe" : "chNFe") + "><tpEvento>" + tp + "</tpEvento><xEvento>" + Tag(ev, "descEvento") + "</xEvento><nSeqEvento>" + Tag(ev, "nSeqEvento") + "</nSeqEvento>";
        string name = (mdfe == "MDF-e" ? "retEventoMDFe" : "retEvento");
        if(!File.Exists(f)) return Ret(ev, "217", "Rejeição: " + mdfe + " não consta na base de dados da SEFAZ", extra, "infEvento", name);
        if(tp == "110111") File.WriteAllText(f + ".can", tp);
        string ret = Ret(ev, "135", "Evento registrado e vinculado a " + mdfe, extra + "<nProt>" + Seq() + "</nProt>", "infEvento", name);
        if(mdfe == "NF-e")
            Keep("<procEventoNFe versao=\"1.00\" xmlns=\"" + ev.NamespaceURI + "\">" + ev.OuterXml + ret + "</procEventoNFe>", Load(f));
        return ret;
    }

    // Keeps a document for the distribution to its recipient, under the next NSU.
    static void Keep(string doc, XmlDocument nfe)
    {
        XmlNode dest = nfe.GetElementsByTagName("dest", "*")[0];
        string cnpj = (dest == null ? "" : Tag((XmlElement)dest, "CNPJ"));
        if(cnpj == "") return;
        int nsu = Directory.GetFiles(Path.Combine(Dir, "dfe")).Length + 1;
        File.WriteAllText(Path.Combine(Dir, "dfe", nsu.ToString("D15") + "_" + cnpj + ".xml"), doc, Utf8);
    }

    static string Dist(XmlElement root)
    {
        long ult = long.Parse("0" + Tag(root, "ultNSU")), max = 0, last = ult;
        string docs = "";
        // In this stub a lot stops taking documents after about 400000 characters of docZip text,
        // unlike the national distribution service, which returns at most 50 documents per call.
        foreach(string f in Directory.GetFiles(Path.Combine(Dir, "dfe"), "*_" + Tag(root, "CNPJ") + ".xml").OrderBy(x => x))
        {
            long nsu = long.Parse(Path.GetFileName(f).Substring(0, 15));
            max = Math.Max(max, nsu);
            if(nsu <= ult || docs.Length > 400000) continue;
            last = nsu;
            string s = File.ReadAllText(f, Utf8);
            docs += "<docZip NSU=\"" + nsu.ToString("D15") + "\" schema=\"" + (s.StartsWith("<nfeProc") ? "procNFe_v4.00.xsd" : "procEventoNFe_v1.00.xsd") + "\">" + Gzip(s) + "</docZip>";
        }
        string nsus = "<ultNSU>" + (docs == "" ? Math.Max(max, ult) : last).ToString("D15") + "</ultNSU><maxNSU>" + Math.Max(max, ult).ToString("D15") + "</maxNSU>";
        if(docs == "") return Ret(root, "137", "Nenhum documento localizado", nsus);
        return Ret(root, "138", "Documento localizado", nsus + "<loteDistDFeInt>" + docs + "</loteDistDFeInt>");
    }

    // National NFS-e: POST /nfse, GET /dps/{id}, GET /nfse/{key}, POST /nfse/{key}/eventos.
    static void Nfse(HttpListenerContext c, string verb, string path, string body)
    {
        string[] p = path.Trim('/').Split('/');
        int i = Array.LastIndexOf(p, "nfse"), j = Array.LastIndexOf(p, "dps");
        string key = (i >= 0 && i + 1 < p.Length ? Path.GetFileName(p[i + 1]) : ""), f = Path.Combine(Dir, "nfse", key + ".xml");
        if(verb == "POST" && i == p.Length - 1)
        {
            XmlDocument dps = Load64(body, "dpsXmlGZipB64");
            string id = ((XmlElement)dps.GetElementsByTagName("infDPS", "*")[0]).GetAttribute("Id"), fd = Path.Combine(Dir, "dps", id + ".txt");
            XmlElement sig = (XmlElement)dps.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            if(sig == null || !Verify(dps, sig)) { Json(c, 400, "codigo", "400", "descricao", "Assinatura inválida."); return; }
            if(File.Exists(fd)) { Json(c, 409, "codigo", "409", "descricao", "DPS já recebida: " + id + "."); return; }
            int n = Directory.GetFiles(Path.Combine(Dir, "nfse"), "*.xml").Length + 1;
            key = (Tag(dps.DocumentElement, "cLocEmi").PadLeft(7, '0') + "2" + Tag(dps.DocumentElement, "CNPJ").PadLeft(14, '0')
                + n.ToString("D13") + DateTime.Now.ToString("yyMM") + n.ToString("D11")).Substring(0, 50);
            string nfse = "<NFSe versao=\"1.00\" xmlns=\"" + dps.DocumentElement.NamespaceURI + "\"><infNFSe Id=\"NFS" + key + "\"><nNFSe>" + n
                + "</nNFSe><dhProc>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhProc>" + dps.DocumentElement.OuterXml + "</infNFSe></NFSe>";
            File.WriteAllText(Path.Combine(Dir, "nfse", key + ".xml"), nfse, Utf8);
            File.WriteAllText(fd, key);
            Json(c, 201, "chaveAcesso", key, "idDps", id, "nfseXmlGZipB64", Gzip(nfse));
        }
        else if(verb == "GET" && j >= 0 && j + 1 < p.Length)
        {
            string fd = Path.Combine(Dir, "dps", Path.GetFileName(p[j + 1]) + ".txt");
            if(File.Exists(fd)) Json(c, 200, "idDps", p[j + 1], "chaveAcesso", File.ReadAllText(fd));
            else Json(c, 404, "codigo", "404", "descricao", "DPS não encontrada: " + p[j + 1] + ".");
        }
        else if(key == "" || !File.Exists(f))
            Json(c, 404, "codigo", "404", "descricao", "NFS-e não encontrada: " + key + ".");
        else if(verb == "GET")
            Json(c, 200, "chaveAcesso", key, "nfseXmlGZipB64", Gzip(File.ReadAllText(f, Utf8)));
        else
        {
            XmlDocument ev = Load64(body, "pedidoRegistroEventoXmlGZipB64");
            foreach(XmlElement sig in ev.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
                if(!Verify(ev, sig)) { Json(c, 400, "codigo", "400", "descricao", "Assinatura inválida."); return; }
            int n = Directory.GetFiles(Path.Combine(Dir, "nfse"), key + ".ev*").Length + 1;
            File.WriteAllText(f + ".ev" + n, ev.OuterXml, Utf8);
            Json(c, 201, "chaveAcesso", key, "eventoXmlGZipB64", Gzip(ev.OuterXml));
        }
    }

    static XmlDocument Load64(string json, string name)
    {
        XmlDocument j = new XmlDocument();
        j.Load(JsonReaderWriterFactory.CreateJsonReader(Utf8.GetBytes(json), XmlDictionaryReaderQuotas.Max));
        XmlDocument d = new XmlDocument();
        d.LoadXml(Gunzip(Tag(j.DocumentElement, name)));
        return d;
    }

    static void Json(HttpListenerContext c, int status, params string[] kv)
    {
        string s = "";
        for(int i = 0; i < kv.Length; i += 2)
            s += (s == "" ? "{" : ",") + "\"" + kv[i] + "\":\"" + kv[i + 1].Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        Reply(c, status, "application/json; charset=utf-8", s + "}");
    }

    // <name versao><inner>tpAmb verAplic cStat xMotivo dhRecbto extra</inner></name>, name being
    // "ret" + the message's root name unless given.
    static string Ret(XmlElement msg, string cStat, string xMotivo, string extra, string inner = "", string name = "")
    {
        string ver = msg.GetAttribute("versao");
        if(ver == "") ver = ((XmlElement)msg.FirstChild).GetAttribute("versao");
        if(name == "") name = "ret" + char.ToUpper(msg.LocalName[0]) + msg.LocalName.Substring(1);
        string s = "<tpAmb>" + TpAmb + "</tpAmb><verAplic>STUBS-1.0</verAplic><cStat>" + cStat + "</cStat><xMotivo>" + xMotivo
            + "</xMotivo><dhRecbto>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</dhRecbto>" + extra;
        if(inner != "") s = "<" + inner + ">" + s + "</" + inner + ">";
        return "<" + name + " versao=\"" + ver + "\" xmlns=\"" + msg.NamespaceURI + "\">" + s + "</" + name + ">";
    }

    static bool Verify(XmlDocument d, XmlElement sig)
    {
        // CheckSignature with no argument verifies against the key in the signature's own KeyInfo,
        // so in this stub any certificate that signed the document passes, unlike the SEFAZ
        // services, which also require a valid ICP-Brasil certificate.
        try { SignedXml sx = new SignedXml(d); sx.LoadXml(sig); return sx.CheckSignature(); }
        catch(Exception) { return false; }
    }

    static string Tag(XmlElement e, string tag)
    {
        XmlNode n = e.GetElementsByTagName(tag, "*")[0];
        return (n == null ? "" : n.InnerText);
    }

    static string Key(XmlElement e)
    {
        string k = Tag(e, "chNFe");
        return Path.GetFileName(k != "" ? k : Tag(e, "chMDFe"));
    }

    static string Doc(string mdfe, string ch) { return Path.Combine(Dir, mdfe == "MDF-e" ? "mdfe" : "nfe", ch + ".xml"); }

    static XmlDocument Load(string f) { XmlDocument d = new XmlDocument(); d.Load(f); return d; }

    static string Seq()
    {
        string f = Path.Combine(Dir, "seq.txt");
        long n = (File.Exists(f) ? long.Parse(File.ReadAllText(f)) : 0) + 1;
        File.WriteAllText(f, n.ToString());
        return "1" + n.ToString("D14");
    }

    static string Gzip(string s)
    {
        MemoryStream ms = new MemoryStream();
        byte[] b = Utf8.GetBytes(s);
        using(GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    static string Gunzip(string b64)
    {
        MemoryStream mo = new MemoryStream();
        using(GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(b64.Trim())), CompressionMode.Decompress)) gz.CopyTo(mo);
        return Utf8.GetString(mo.ToArray()).TrimStart('\uFEFF');
    }
}
