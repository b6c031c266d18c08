/*
 * Runs the program's command-line entry point against a local HTTP service and checks what it
 * writes. StubFixture is created once for the whole class. It makes sure a certificate with its
 * key is in the user's store, starts Stubs.exe on port 8409, waits for the port to open and routes
 * every WebRequest through it. Each test then builds its input XML in its own in folder. It calls
 * Program.Main through Run with the current directory set to that work folder, and checks the
 * files, the logs and the message-box titles it leaves behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

/// <summary>
/// Starts the stand-in (stubs/) on port 8409 for the tests, sends the vendor's address to it as a
/// proxy, and puts a test certificate with its key in the user's store when none is there.
/// </summary>
public class StubFixture : IDisposable
{
    /// <summary>
    /// Four levels up from the test binaries' folder; the tests read stubs/WebServ.txt from there.
    /// </summary>
    public static string Src = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// A new folder per fixture, passed to Stubs.exe as its first argument; tests look there for
    /// what the service stored.
    /// </summary>
    public string Data = Path.Combine(Path.GetTempPath(), "stubs-" + Guid.NewGuid().ToString("N"));
    Process stub;

    public StubFixture()
    {
        // The store is only searched here, so read-only access is enough. The subject search is a
        // substring match, so the generated CN satisfies it.
        X509Store st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        st.Open(OpenFlags.ReadOnly);
        // The whole chain runs through Sh inside bash -c with double quotes, so the command itself
        // may only use single quotes. The key is exported with 3DES/SHA1 protection and then
        // imported under the same password.
        if(st.Certificates.Find(X509FindType.FindBySubjectName, "EMPRESA TESTE", false).Count == 0)
            Sh("cd " + Path.GetTempPath() + " && openssl req -x509 -newkey rsa:2048 -nodes -keyout t.key -out t.pem -days 3650 -subj '/CN=EMPRESA TESTE LTDA:12345678000195'"
               + " && openssl pkcs12 -export -in t.pem -inkey t.key -out t.pfx -passout pass:1234 -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
               + " && openssl x509 -in t.pem -outform der -out t.cer && certmgr -add -c My t.cer && certmgr -importKey -c -p 1234 My t.pfx");
        // Stubs.exe is run under mono from the test output folder, with the data folder and the
        // port as arguments.
        stub = Process.Start(new ProcessStartInfo("mono", "Stubs.exe \"" + Data + "\" 8409") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
        // Polls the port up to 100 times, sleeping 200 ms after each refused attempt, so it waits
        // about 20 seconds at most. If the port never opens, the loop just ends and the tests run
        // against nothing.
        for(int i = 0; i < 100; i++, Thread.Sleep(200))
            try { new TcpClient("127.0.0.1", 8409).Close(); break; } catch(SocketException) { }
        // Every WebRequest in this process that uses the default proxy now goes to the local
        // service, whatever host it names.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:8409");
    }

    static void Sh(string cmd)
    {
        Process p = Process.Start(new ProcessStartInfo("bash", "-c \"" + cmd + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Standard output is drained before WaitForExit, so a full pipe cannot block the child
        // while this method waits for it to exit.
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
    }

    /// <summary>
    /// Stops the service once all tests in the class have run.
    /// </summary>
    public void Dispose() { stub.Kill(); }
}

/// <summary>
/// xUnit builds a new instance for each test, so Work, Boxes and the copied WebServ.txt are fresh
/// every time, while the fixture and its service are shared.
/// </summary>
public class JobTests : IClassFixture<StubFixture>
{
    const string NFE = "http://www.portalfiscal.inf.br/nfe", MDFE = "http://www.portalfiscal.inf.br/mdfe", SPED = "http://www.sped.fazenda.gov.br/nfse";
    StubFixture Fx;
    string Work = Path.Combine(Path.GetTempPath(), "work-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Run appends a title here for each form its timer closes, so tests can assert exactly which
    /// message boxes appeared and in what order.
    /// </summary>
    List<string> Boxes = new List<string>(); // Titles of the message boxes shown

    public JobTests(StubFixture fx)
    {
        Fx = fx;
        Directory.CreateDirectory(Path.Combine(Work, "in"));
        // Each run reads WebServ.txt from the current directory, which Run sets to Work.
        File.Copy(Path.Combine(StubFixture.Src, "stubs/WebServ.txt"), Path.Combine(Work, "WebServ.txt"));
    }

    // Runs the program as Main joins it; a WinForms timer closes each message box it shows.
    int Run(params string[] args)
    {
        // The program's paths (in, out2, out3, Log0.txt, Ret.txt) are relative, so they resolve
        // inside this test's folder.
        Directory.SetCurrentDirectory(Work);
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        // OpenForms is copied into an ArrayList first, because closing a form removes it from the
        // collection being enumerated. DialogBox1 forms are left open by the timer.
        t.Tick += (s, e) => { foreach(Form f in new ArrayList(Application.OpenForms)) if(!(f is DialogBox1)) { Boxes.Add(f.Text); f.Close(); } };
        t.Start();
        try { return Program.Main(args); }
        finally { t.Dispose(); foreach(Form f in new ArrayList(Application.OpenForms)) f.Close(); }
    }

    int NFeWeb(string ctr, string mod, params string[] more)
    {
        List<string> a = new List<string> { "NFeWeb", "ctr=" + ctr, "mod=" + mod };
        a.AddRange(more);
        // Extra items go ahead of these defaults. Tests that pass Dir3, tpNF, Dir1, CertN, tpEmis
        // or verW expect their own value to win over the later default. verW is 3.00 for model 58
        // and 4.00 otherwise, including the empty model used for service notes.
        a.AddRange(new[] { "sUF=SP", "cUF=35", "verW=" + (mod == "58" ? "3.00" : "4.00"), "tpNF=0", "tpEmis=1", "tpAmb=2", "cMun=3550308",
            "Dir1=in", "Dir2=out2", "Dir3=out3", "CertN=EMPRESA TESTE", "CscId=000001", "CscCo=ABC123" });
        return Run(a.ToArray());
    }

    /// <summary>
    /// Builds a fixed 44-character key: 6 + 14 + 2 + 3 + 9 + 1 + 8 + 1. For example, mod "55" and n
    /// = 1 give 35261212345678000195550010000000011000000011.
    /// </summary>
    static string Key(string mod, int n) { return "352612" + "12345678000195" + mod + "001" + n.ToString("D9") + "1" + n.ToString("D8") + "1"; }

    /// <summary>
    /// An empty dest leaves out the dest element entirely. Every note totals 25.50, which the
    /// offline QR-code and tampering tests rely on.
    /// </summary>
    static string NFe(string mod, int n, string dest = "")
    {
        return "<NFe xmlns=\"" + NFE + "\"><infNFe versao=\"4.00\" Id=\"NFe" + Key(mod, n) + "\"><ide><cUF>35</cUF><mod>" + mod + "</mod><nNF>" + n
            + "</nNF><dhEmi>2026-12-13T10:00:00-03:00</dhEmi><tpAmb>2</tpAmb></ide><emit><CNPJ>12345678000195</CNPJ><xNome>EMPRESA TESTE LTDA</xNome></emit>"
            + (dest == "" ? "" : "<dest><CNPJ>" + dest + "</CNPJ><xNome>Cliente Ação</xNome></dest>") + "<total><ICMSTot><vNF>25.50</vNF></ICMSTot></total></infNFe></NFe>";
    }

    /// <summary>
    /// sinc is written into indSinc as given. The tests pass "0" for the receipt path and "1"
    /// otherwise.
    /// </summary>
    static string Envi(string sinc, string nfes) { return "<enviNFe versao=\"4.00\" xmlns=\"" + NFE + "\"><idLote>1</idLote><indSinc>" + sinc + "</indSinc>" + nfes + "</enviNFe>"; }

    void Put(string name, string xml) { File.WriteAllText(Path.Combine(Work, "in", name), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml); }

    XmlDocument Load(string name)
    {
        // Whitespace is preserved so the signature is checked over exactly the bytes the program
        // signed.
        XmlDocument d = new XmlDocument { PreserveWhitespace = true };
        d.Load(Path.Combine(Work, name));
        return d;
    }

    /// <summary>
    /// The "*" namespace matches the tag in any namespace. It throws when there are fewer than i +
    /// 1 such elements.
    /// </summary>
    string Tag(XmlDocument d, string tag, int i = 0) { return d.GetElementsByTagName(tag, "*")[i].InnerText; }

    string Text(string name) { return File.ReadAllText(Path.Combine(Work, name)); }

    static bool Verifies(XmlDocument d)
    {
        SignedXml sx = new SignedXml(d);
        // Takes the first XML-DSig Signature element. CheckSignature() with no key verifies
        // against the key carried in that signature's KeyInfo.
        sx.LoadXml((XmlElement)d.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
        return sx.CheckSignature();
    }

    static string Hex(string s, string fmt)
    {
        StringBuilder sb = new StringBuilder();
        // With "X2", returns the uppercase hex of the SHA-1 of the UTF-8 text. With any other
        // format, returns each ASCII byte in that format, so "AB" with "x2" gives "4142".
        foreach(byte b in fmt == "X2" ? SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s)) : Encoding.ASCII.GetBytes(s)) sb.Append(b.ToString(fmt));
        return sb.ToString();
    }

    [Fact]
    public void NFeSendAsyncStoresNfeProcAndRemovesSource()
    {
        Put("nf1.xml", Envi("0", NFe("55", 1)));
        // indSinc 0 is the asynchronous path: the log must show cStat 103, and the source must be
        // gone from in once the signed nfeProc is in out3.
        Assert.Equal(1, NFeWeb("201", "55"));
        XmlDocument d = Load("out3/nf1.xml");
        Assert.Equal("nfeProc", d.DocumentElement.LocalName);
        Assert.Equal("100", Tag(d, "cStat"));
        Assert.True(Verifies(d));
        Assert.Contains("<cStat>103</cStat>", Text("Log0.txt"));
        Assert.False(File.Exists(Path.Combine(Work, "in/nf1.xml")));
        // A receipt run started directly takes the receipt number from its file.
        Put("rec.xml", Envi("0", "<nRec>" + Tag(Load("Log0.txt"), "nRec") + "</nRec>" + NFe("55", 1)));
        // Log0.txt is loaded as XML here, so the previous run must have left a well-formed
        // document holding nRec.
        Assert.Equal(1, NFeWeb("202", "55"));
        Assert.Equal("100", Tag(Load("out3/rec.xml"), "cStat"));
    }

    [Fact]
    public void NFCeSendSyncAddsQrCodeSupplement()
    {
        Put("nfc.xml", Envi("1", NFe("65", 2)));
        Assert.Equal(1, NFeWeb("201", "65"));
        XmlDocument d = Load("out3/nfc.xml");
        string k = Key("65", 2);
        // The expected URL is the key, "2", "2" and CscId joined by pipes, followed by the
        // uppercase SHA-1 hex of that same text with CscCo appended. Both values come from
        // NFeWeb's defaults.
        Assert.Equal("http://127.0.0.1:8409/qrcode?p=" + k + "|2|2|000001|" + Hex(k + "|2|2|000001ABC123", "X2"), Tag(d, "qrCode"));
        Assert.Equal("http://127.0.0.1:8409/consulta", Tag(d, "urlChave"));
        Assert.Equal("100", Tag(d, "cStat"));
    }

    [Fact]
    public void QueryBuildsNfeProcFromTmpDocument()
    {
        Put("nf3.xml", Envi("1", NFe("55", 3)));
        // Issuing to Dir3=first keeps out3 empty, so the out3/cons.xml checked below can only come
        // from the query run.
        Assert.Equal(1, NFeWeb("201", "55", "Dir3=first"));
        Put("cons.xml", "<consSitNFe versao=\"4.00\" xmlns=\"" + NFE + "\"><tpAmb>2</tpAmb><xServ>CONSULTAR</xServ><chNFe>" + Key("55", 3) + "</chNFe></consSitNFe>");
        // A .tmp file with the query's base name supplies the document that the query result is
        // joined with. The test expects it to be deleted afterwards.
        Put("cons.tmp", Envi("1", NFe("55", 3)));
        Assert.Equal(1, NFeWeb("203", "55"));
        XmlDocument d = Load("out3/cons.xml");
        Assert.Equal("nfeProc", d.DocumentElement.LocalName);
        Assert.Equal(Key("55", 3), Tag(d, "chNFe"));
        Assert.False(File.Exists(Path.Combine(Work, "in/cons.tmp")));
    }

    string Evento(string tp, int n, string cnpj)
    {
        return "<envEvento versao=\"1.00\" xmlns=\"" + NFE + "\"><idLote>1</idLote><evento versao=\"1.00\"><infEvento Id=\"ID" + tp + Key("55", n) + "01\"><cOrgao>35</cOrgao><tpAmb>2</tpAmb><CNPJ>" + cnpj
            + "</CNPJ><chNFe>" + Key("55", n) + "</chNFe><dhEvento>2026-12-13T11:00:00-03:00</dhEvento><tpEvento>" + tp + "</tpEvento><nSeqEvento>1</nSeqEvento><verEvento>1.00</verEvento><detEvento versao=\"1.00\"><descEvento>Evento</descEvento></detEvento></infEvento></evento></envEvento>";
    }

    [Fact]
    public void EventsStoreCancellationAndRecordManifest()
    {
        // The recipient CNPJ is the one that sends the manifest event at the end of this test.
        Put("nf4.xml", Envi("1", NFe("55", 4, "22222222000122")));
        Assert.Equal(1, NFeWeb("201", "55"));
        Put("canc.xml", Evento("110111", 4, "12345678000195"));
        Assert.Equal(1, NFeWeb("204", "55"));
        XmlDocument d = Load("out3/canc.xml");
        Assert.Equal("procEventoNFe", d.DocumentElement.LocalName);
        Assert.Equal("135", Tag(d, "cStat"));
        Put("manif.xml", Evento("210200", 4, "22222222000122"));
        Assert.Equal(1, NFeWeb("204", "55"));
        // For the manifest no procEvento file is checked. The result line in Tr4.txt must begin
        // with the key, status 135 and its text.
        Assert.StartsWith(Key("55", 4) + " 135 Evento registrado", Text("Tr4.txt"));
    }

    [Fact]
    public void VoidingOfNFCeIsStored()
    {
        // Voids numbers 10 to 12 of model 65. The stored reply must echo the upper bound.
        Put("inut.xml", "<inutNFe versao=\"4.00\" xmlns=\"" + NFE + "\"><infInut Id=\"ID35261234567800019565001000000010000000012\"><tpAmb>2</tpAmb><xServ>INUTILIZAR</xServ><cUF>35</cUF><ano>26</ano><CNPJ>12345678000195</CNPJ><mod>65</mod><serie>1</serie><nNFIni>10</nNFIni><nNFFin>12</nNFFin><xJust>Quebra de sequência</xJust></infInut></inutNFe>");
        Assert.Equal(1, NFeWeb("205", "65"));
        XmlDocument d = Load("out3/inut.xml");
        Assert.Equal("Inutilização de número homologado", Tag(d, "xMotivo"));
        Assert.Equal("12", Tag(d, "nNFFin"));
    }

    [Fact]
    public void StatusIsReported()
    {
        Put("st.xml", "<consStatServ versao=\"4.00\" xmlns=\"" + NFE + "\"><tpAmb>2</tpAmb><cUF>35</cUF><xServ>STATUS</xServ></consStatServ>");
        Assert.Equal(1, NFeWeb("206", "55"));
        Assert.Contains("<cStat>107</cStat>", Text("Log0.txt"));
        // Exactly one message box, titled Status, must appear for a status query.
        Assert.Equal(new[] { "Status" }, Boxes);
    }

    [Fact]
    public void DistributionUnpacksDocumentsByMonth()
    {
        Put("nf7.xml", Envi("1", NFe("55", 7, "77777777000177")));
        // As in the query test, the issued note goes to a different Dir3, so out3 only holds what
        // distribution unpacked.
        Assert.Equal(1, NFeWeb("201", "55", "Dir3=sent"));
        Put("dist.xml", "<distDFeInt versao=\"1.01\" xmlns=\"" + NFE + "\"><tpAmb>2</tpAmb><cUFAutor>35</cUFAutor><CNPJ>77777777000177</CNPJ><distNSU><ultNSU>000000000000000</ultNSU></distNSU></distDFeInt>");
        Assert.Equal(1, NFeWeb("208", "55"));
        // Unpacked notes are filed under out3/NF/year/month taken from the note, with the key as
        // the file name.
        Assert.Equal("100", Tag(Load("out3/NF/2026/12/" + Key("55", 7) + ".xml"), "cStat"));
        string[] tr4 = Text("Tr4.txt").Split('\n');
        Assert.StartsWith("0", tr4[2]);
        // The third line of Tr4.txt, index 2, starts with "0" and joins the key, the issue date
        // and the issuer name with no separators.
        Assert.Contains(Key("55", 7) + "2026-12-13EMPRESA TESTE LTDA", tr4[2]);
    }

    [Fact]
    public void SignOnlyWritesVerifiableFiles()
    {
        Put("s.xml", Envi("1", NFe("55", 8)));
        Assert.Equal(1, NFeWeb("210", "55"));
        Assert.True(Verifies(Load("out2/s.xml")));
        // The sign-only service shows a single box, titled NFeWeb.
        Assert.Equal(new[] { "NFeWeb" }, Boxes);
        Put("off.xml", Envi("1", NFe("65", 9)));
        Assert.Equal(1, NFeWeb("209", "65", "tpEmis=9"));
        XmlDocument d = Load("out2/off.xml");
        // The offline QR code carries the DigestValue text as lowercase hex of its ASCII bytes,
        // computed here with Hex and "x2".
        Assert.Contains("|2|2|13|25.50|" + Hex(Tag(d, "DigestValue"), "x2") + "|000001|", Tag(d, "qrCode"));
    }

    [Fact]
    public void MDFeSendQueryEventAndStatus()
    {
        string k = Key("58", 10), mdfe = "<MDFe xmlns=\"" + MDFE + "\"><infMDFe versao=\"3.00\" Id=\"MDFe" + k + "\"><ide><cUF>35</cUF><tpAmb>2</tpAmb><mod>58</mod><nMDF>10</nMDF></ide></infMDFe></MDFe>";
        Put("m.xml", mdfe);
        // Model 58 makes NFeWeb send verW=3.00.
        Assert.Equal(1, NFeWeb("201", "58"));
        XmlDocument d = Load("out3/m.xml");
        Assert.Equal("mdfeProc", d.DocumentElement.LocalName);
        Assert.Equal("http://127.0.0.1:8409/mdfe/qrCode?chMDFe=" + k + "&tpAmb=2", Tag(d, "qrCodMDFe"));
        Put("mc.xml", "<consSitMDFe versao=\"3.00\" xmlns=\"" + MDFE + "\"><tpAmb>2</tpAmb><xServ>CONSULTAR</xServ><chMDFe>" + k + "</chMDFe></consSitMDFe>");
        Put("mc.tmp", mdfe);
        Assert.Equal(1, NFeWeb("203", "58"));
        Assert.Equal(k, Tag(Load("out3/mc.xml"), "chMDFe"));
        Put("me.xml", "<eventoMDFe versao=\"3.00\" xmlns=\"" + MDFE + "\"><infEvento Id=\"ID110111" + k + "01\"><tpAmb>2</tpAmb><chMDFe>" + k + "</chMDFe><tpEvento>110111</tpEvento><nSeqEvento>1</nSeqEvento></infEvento></eventoMDFe>");
        // The return code of the event run is not asserted; only the status in the log is checked.
        NFeWeb("204", "58");
        Assert.Contains("<cStat>135</cStat>", Text("Log0.txt"));
        Put("ms.xml", "<consStatServMDFe versao=\"3.00\" xmlns=\"" + MDFE + "\"><tpAmb>2</tpAmb><xServ>STATUS</xServ></consStatServMDFe>");
        Assert.Equal(1, NFeWeb("206", "58"));
        Assert.Contains("<cStat>107</cStat>", Text("Log0.txt"));
    }

    [Fact]
    public void NFSeSendQueryAndEvent()
    {
        string id = "DPS355030821234567800019500001000000000000011";
        Put("dps.xml", "<DPS versao=\"1.00\" xmlns=\"" + SPED + "\"><infDPS Id=\"" + id + "\"><tpAmb>2</tpAmb><nDPS>11</nDPS><cLocEmi>3550308</cLocEmi><prest><CNPJ>12345678000195</CNPJ></prest><xDescServ>Manutenção</xDescServ></infDPS></DPS>");
        // An empty model with tpNF=1 and verW=1.00, placed ahead of the defaults, selects the
        // service-note path.
        Assert.Equal(1, NFeWeb("201", "", "tpNF=1", "verW=1.00"));
        XmlDocument d = Load("out3/dps.xml");
        // Substring(3) drops the three-character prefix of the Id; the rest must be the
        // 50-character access key.
        string key = d.DocumentElement["infNFSe", SPED].GetAttribute("Id").Substring(3);
        Assert.Equal(50, key.Length);
        Assert.Equal("Manutenção", Tag(d, "xDescServ"));
        Put("cons.xml", "<ConsultaDPS><Id>" + id + "</Id><emit>0</emit></ConsultaDPS>");
        Assert.Equal(1, NFeWeb("203", "", "tpNF=1", "verW=1.00"));
        Assert.Equal(key, Load("out3/cons.xml").DocumentElement["infNFSe", SPED].GetAttribute("Id").Substring(3));
        Put("ev.xml", "<pedRegEvento versao=\"1.00\" xmlns=\"" + SPED + "\"><infPedReg Id=\"PRE" + key + "101101001\"><chNFSe>" + key + "</chNFSe><e101101><xDesc>Cancelamento de NFS-e</xDesc></e101101></infPedReg></pedRegEvento>");
        NFeWeb("204", "", "tpNF=1", "verW=1.00");
        Assert.Contains("<chaveAcesso>" + key + "</chaveAcesso>", Text("Log0.txt"));
        // The event request has to reach the service, which stores it under the fixture's data
        // folder.
        Assert.True(File.Exists(Path.Combine(Fx.Data, "nfse", key + ".xml.ev1")));
    }

    [Fact]
    public void MunicipalRpsIsSigned()
    {
        Put("rps.xml", "<EnviarLoteRpsEnvio xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Rps><InfDeclaracaoPrestacaoServico Id=\"R1\"><Competencia>2026-12-13</Competencia></InfDeclaracaoPrestacaoServico></Rps></EnviarLoteRpsEnvio>");
        // tpNF=2 with verW=2.04 and service 210 sign the municipal lot into out2 without sending
        // it.
        Assert.Equal(1, NFeWeb("210", "", "tpNF=2", "verW=2.04"));
        Assert.True(Verifies(Load("out2/rps.xml")));
    }

    [Fact]
    public void LicenceServiceRefusesAndWithoutItemsE9()
    {
        Assert.Equal(1, Run("AutClient", "Layout=L1", "pNum=123", "pVer=2.0", "Code=ABC"));
        // Ret.txt holds CRLF lines: the status, today's date and the refusal message for the code.
        // The run still returns 1.
        Assert.Equal("1\r\nDat." + DateTime.Now.ToString("yyyy-MM-dd") + "\r\nMsg.Código ABC não autorizado.\r\n", Text("Ret.txt"));
        // With no items at all, the run returns 0 and writes only E9.
        Assert.Equal(0, Run("AutClient"));
        Assert.Equal("E9", Text("Ret.txt"));
    }

    [Fact]
    public void AreaClientUploadsAndReportsMissingFile()
    {
        File.WriteAllText(Path.Combine(Work, "up.txt"), "conteúdo");
        // Fna1 is the local file and Fna2 the remote name. The service stores it under the Corp
        // folder in the fixture's data folder.
        Assert.Equal(1, Run("AreaClient", "Layout=L1", "Code=ABC", "Corp=12345678000195", "Fna1=up.txt", "Fna2=up2.txt"));
        Assert.Equal("conteúdo", File.ReadAllText(Path.Combine(Fx.Data, "area/12345678000195/up2.txt")));
        // Without Fna1 the run returns 0 and explains why in Ret.txt.
        Assert.Equal(0, Run("AreaClient", "Layout=L1", "Code=ABC", "Fna2=up2.txt"));
        Assert.Equal("Arquivo local não informado.", Text("Ret.txt"));
    }

    [Fact]
    public void RejectionsStoreNothing()
    {
        Put("d.xml", Envi("1", NFe("55", 20)));
        // The first send goes to Dir3=first, so the same note sent again gets duplicate status 204
        // and the second run returns 0.
        Assert.Equal(1, NFeWeb("201", "55", "Dir3=first"));
        Put("d.xml", Envi("1", NFe("55", 20)));
        Assert.Equal(0, NFeWeb("201", "55"));
        Assert.Contains("<cStat>204</cStat><xMotivo>Rejeição: Duplicidade de NF-e", Text("Log0.txt"));

        Put("b.xml", Envi("1", NFe("55", 21)));
        NFeWeb("210", "55");
        // Takes a note the program already signed and changes its total after signing, so its
        // digest no longer matches. It is then sent in one lot behind an unsigned note, expecting
        // status 297 and nothing stored in out3.
        string broken = Load("out2/b.xml").DocumentElement["NFe", NFE].OuterXml.Replace("<vNF>25.50", "<vNF>99.50");
        Put("b.xml", Envi("1", NFe("55", 22) + broken));
        Assert.Equal(0, NFeWeb("201", "55"));
        Assert.Contains("<cStat>297</cStat>", Text("Log0.txt"));
        Assert.False(File.Exists(Path.Combine(Work, "out3/b.xml")));

        Boxes.Clear();
        Put("c.xml", Envi("1", NFe("55", 23)));
        // No certificate matches NINGUEM: the only box must be Certificado, and nothing is signed
        // into out2.
        Assert.Equal(0, NFeWeb("201", "55", "CertN=NINGUEM"));
        Assert.Equal(new[] { "Certificado" }, Boxes);
        Assert.False(File.Exists(Path.Combine(Work, "out2/c.xml")));
    }

    [Fact]
    public void MissingItemsOrUnreadableDir1EndTheRun()
    {
        Put("x.xml", Envi("1", NFe("55", 30)));
        // With nearly every item missing, or tpNF left empty, the run must return 0 without
        // creating any file or folder in Work.
        Assert.Equal(0, Run("NFeWeb", "sUF=SP"));
        Assert.Equal(0, NFeWeb("201", "55", "tpNF="));
        string[] files = Array.ConvertAll(Directory.GetFileSystemEntries(Work), Path.GetFileName);
        // Array.Sort uses culture-aware comparison, which puts "in" before "WebServ.txt". Ordinal
        // order would reverse the two.
        Array.Sort(files);
        Assert.Equal(new[] { "in", "WebServ.txt" }, files);
        // A missing input folder makes the run return 0 after showing the NFeWeb (Catch) box, and
        // the input file stays where it was.
        Assert.Equal(0, NFeWeb("201", "55", "Dir1=nao-existe"));
        Assert.Equal(new[] { "NFeWeb (Catch)" }, Boxes);
        Assert.True(File.Exists(Path.Combine(Work, "in/x.xml")));
    }
}
