/*
 * Reads its settings from command items, signs each XML file in a source folder with a selected
 * certificate, sends it to the fiscal web service chosen by action code, model and emission
 * settings, and saves the final processed XML. NFeWeb fills a Cmd1 and loops over the files,
 * calling CerD to sign and infNFeSupl to add the QR-code block. It then hands each file to
 * EnviaNFe1. EnviaNFe1 builds any follow-up request, calls EnviaNFeWS for the SOAP call and reads
 * cStat/xMotivo from the reply. It can switch itself from send to receipt polling or from query to
 * download. Input files are deleted as they are handled, and the report file named by NameTr4 is
 * cleared at the start of a run and then appended to by the SaveTr4 helpers.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

// Web Services
using System.Web.Services;
using System.Web.Services.Protocols;

// NFeAutorizacao
using NFe1SP400P;

// NFeRetAutorizacao
using NFe2SP400P;

// NFeConsultaProtocolo
using NFe3SP400P;

// NFeRecepcaoEvento
using NFe4SP400P;
using NFe4AN400P;

// NFeInutilizacao
using NFe5SP400P;

// NFeStatusServico
using NFe6SP400P;

using NFe8AN100P;

// MDFeRecepcaoSinc
using MDFe1SVRS300P;

// MDFeConsulta
using MDFe3SVRS300P;

// MDFeRecepcaoEvento
using MDFe4SVRS300P;

// MDFeStatusServico
using MDFe6SVRS300P;

using System.Windows.Forms;

using System.Deployment;
using System.Security.Cryptography;

public class ClassNFe
{
    /// <summary>
    /// Run settings read once by NFeWeb and passed by value to the other methods. tpNF 0 selects
    /// the NF/MDF paths, where mod "58" means MDF and any other value means NF. tpNF 1 selects the
    /// DPS path, and higher values select paths keyed by cMun.
    /// </summary>
    public struct Cmd1
    {
        public int tpNF;
        public int tpEmis;

        public string cMun;
        public string sUF;
        public string cUF;
        public string verW;
        public string mod;
        public string tpAmb;
        public string di1;
        public string di2;
        public string di3;
        public string cscId;
        public string cscCo;
        public string xNam;
        public string xSer;
        public string xPin;
    };

    /// <summary>
    /// Model codes that are compared against cmd1.mod and the mod tag. "58" switches every service,
    /// tag and file name to the MDF variant, and "58" or "65" turns on the QR-code supplement.
    /// </summary>
    string m58 = "58";
    string m65 = "65";

    ClassConio  Conio  = new ClassConio();
    ClassBD1    BD1    = new ClassBD1();
    ClassCertDig CerD  = new ClassCertDig();
    ClassXml    Xml2   = new ClassXml();

    ClassMail   Mail   = new ClassMail();

    /// <summary>
    /// Returns 1 when at least one file was counted as done (sent with a nonzero result, or signed
    /// for 209/210), otherwise 0. A missing "ctr" returns 0 at once, and each other required item
    /// that comes back empty also ends the run with 0 and no message.
    /// </summary>
    public int NFeWeb()
    {
        Cmd1 Cmd_R;
        int  iRTS, assina;
        int  ret = 0;
        string s, mo1, ve1, fn1, fn1x, fn2;
        DirectoryInfo di1;
        FileInfo[] di1a;
        X509Certificate2 x509c2 = new X509Certificate2();

        DialogBox1 DiaL = new DialogBox1("NF", 300, 80);

        try {
            s = Conio.GetCmdItem2("ctr");
            if(s == "") return 0;
            iRTS = Conio.atoi(s);

            Cmd_R.sUF = Conio.GetCmdItem2("sUF");
            if(Cmd_R.sUF == "") goto lb_out;

            Cmd_R.cUF = Conio.GetCmdItem2("cUF");
            if(Cmd_R.cUF == "") goto lb_out;

            Cmd_R.verW = Conio.GetCmdItem2("verW");
            if(Cmd_R.verW == "") goto lb_out;

            // mod is optional and is never checked for empty. Any value other than "58" takes the
            // NF branches below.
            Cmd_R.mod = Conio.GetCmdItem1("mod");

            s = Conio.GetCmdItem2("tpNF");
            if(s == "") goto lb_out;
            Cmd_R.tpNF = Conio.atoi(s);

            s = Conio.GetCmdItem2("tpEmis");
            if(s == "") goto lb_out;
            Cmd_R.tpEmis = Conio.atoi(s);

            Cmd_R.tpAmb = Conio.GetCmdItem2("tpAmb");
            if(Cmd_R.tpAmb == "") goto lb_out;

            Cmd_R.di1 = Conio.GetCmdItem2("Dir1");
            if(Cmd_R.di1 == "") goto lb_out;

            // The file list is taken once, before anything is signed, and holds only names
            // matching NameXmlDi4's sibling NameXmlDir pattern, "*.xml". A bad folder shows a
            // message and ends the run.
            try { di1 = new DirectoryInfo(Cmd_R.di1); di1a = di1.GetFiles(NameXmlDir()); }
            catch(Exception ec1)
            {
				BD1.MsgBoxStop1("Erro ao inicializar a pasta 1.\n" + Cmd_R.di1 + "\n" + ec1.Message, "NFeWeb (Catch)");
                goto lb_out;
            }

            Cmd_R.di2 = Conio.GetCmdItem2("Dir2");
            if(Cmd_R.di2 == "") goto lb_out;
            // Dir2 receives the signed copies (fn1x), and Dir3 receives the final processed XML
            // that EnviaNFe1 writes through NameXml900. Both folders are created if needed.
            BD1.mkdir(Cmd_R.di2);

            Cmd_R.di3 = Conio.GetCmdItem2("Dir3");
            if(Cmd_R.di3 == "") goto lb_out;
            BD1.mkdir(Cmd_R.di3);

            Cmd_R.cscId = Conio.GetCmdItem1("CscId");
            Cmd_R.cscCo = Conio.GetCmdItem1("CscCo");
            Cmd_R.xNam  = Conio.GetCmdItem1("CertN");
            Cmd_R.xSer  = Conio.GetCmdItem1("CertS");
            Cmd_R.xPin  = Conio.GetCmdItem1("CertP");

            s = Conio.GetCmdItem1("Prot");
            if(s != "")
                Mail.ProtST1(s);

            // cMun is required only off the NF path. EnviaNFeWS uses it as the service lookup key
            // when tpNF is above 1.
            if(Cmd_R.tpNF >= 1)
            {
                Cmd_R.cMun = Conio.GetCmdItem2("cMun");
                if(Cmd_R.cMun == "") goto lb_out;
            }
            else
                Cmd_R.cMun = "";

            // ve1 and mo1 are element names handed to SignFileXml, and an empty mo1 disables
            // signing for that action. Example: tpNF 0, ctr 204, mod "58" gives ve1 "eventoMDFe"
            // and mo1 "infEvento". tpNF 1 with ctr 203 gives "" for both, so those files are sent
            // unsigned.
            ve1 = (Cmd_R.tpNF == 0 ? (iRTS == 201 || iRTS == 202 || iRTS == 203 || iRTS == 209 || iRTS == 210 ? (Cmd_R.mod == m58 ? "MDFe" : "NFe") : iRTS == 204 ? (Cmd_R.mod == m58 ? "eventoMDFe" : "evento") : iRTS == 205 ? "inutNFe" : "")
                : Cmd_R.tpNF == 1 ? (iRTS == 201 || iRTS == 210 ? "DPS" : "")
                : (iRTS == 201 || iRTS == 210 ? "Rps" : iRTS == 204 ? "Pedido" : ""));

            mo1 = (Cmd_R.tpNF == 0 ? (iRTS == 201 || iRTS == 202 || iRTS == 203 || iRTS == 209 || iRTS == 210 ? (Cmd_R.mod == m58 ? "infMDFe" : "infNFe") : iRTS == 204 ? "infEvento" : iRTS == 205 ? "infInut" : "")
                : Cmd_R.tpNF == 1 ? (iRTS == 201 || iRTS == 210 ? "infDPS" : "")
                : (iRTS == 201 || iRTS == 210 ? "InfDeclaracaoPrestacaoServico" : iRTS == 204 ? "InfPedidoCancelamento" : ""));

            BD1.SetStatus(DiaL, "Selecionando certificado");

            // x509c2 can come back null. In that case no file is signed or sent, and each file is
            // still deleted by the cleanup.
            x509c2 = CerD.SelCert1(Cmd_R.xNam, Cmd_R.xSer, 1);

            // Clears the report file before the event and distribution replies append their lines
            // to it.
            BD1.remove2(BD1.NameTr4());

            foreach(FileInfo dia in di1a)
            {
                string fnTmp;
                int    useTmp;

                // fn2 is the name up to its first dot and is used for the ".tmp" companion and for
                // the final file in Dir3. fn1 is the source file and fn1x its signed copy in Dir2.
                fn2 = NameXml100(dia.Name);
                fn1 = Cmd_R.di1 + "\\" + dia.Name;
                fn1x = Cmd_R.di2 + "\\" + dia.Name;

                // For a query (203), the signed input is the ".tmp" file next to the original and
                // not the ".xml" itself, so useTmp switches both the source and the cleanup paths.
                useTmp = (Cmd_R.tpNF == 0 && iRTS == 203) ? 1 : 0;
                if(useTmp == 1)
                    fnTmp = NameXml203(Cmd_R.di1, fn2);
                else
                    fnTmp = "";

                // With no certificate selected, nothing is signed or sent and assina stays 0.
                // The file still goes through the cleanup below.
                if(x509c2 == null)
                    assina = 0;
                else
                {
                    assina = 1;
                    if(mo1 == "") assina = 0;
                    // A query whose ".tmp" companion is missing is sent unsigned from fn1.
                    if(useTmp == 1 && BD1.FileExists(fnTmp) == false) assina = 0;
                    // For receipt and query, an existing signed copy in Dir2 is reused instead of
                    // re-signing. Setting assina to 0 makes the send use the unsigned original
                    // fn1.
                    if(Cmd_R.tpNF == 0 && (iRTS == 202 || iRTS == 203) && BD1.FileExists(fn1x) == true) assina = 0;

                    // When nothing is signed, the PIN is still applied to the certificate here,
                    // because in that case SignFileXml does not receive it.
                    if(assina == 0)
                        CerD.SetPassCert(x509c2, Cmd_R.xPin);
                    else
                    {
                        BD1.SetStatus(DiaL, "Assinando");

                        // A query signs the ".tmp" companion into fn1x, while other actions sign
                        // the source file itself into fn1x.
                        s = (useTmp == 1 ? fnTmp : fn1);
                        // Events pass 99 as the last signing argument and all other actions pass
                        // 1. A signing failure skips the send but still reaches the cleanup.
                        if(CerD.SignFileXml(DiaL, s, fn1x, x509c2, Cmd_R.xPin, 1, 0, ve1, 0, mo1, 0, mo1, "Id", 0,
                           iRTS == 204 ? 99 : 1) == 0)
                            goto lb_caux;

                        if(Cmd_R.tpNF == 0)
                        {
                                // infNFeSupl deletes fn1x itself when it fails, so the send is
                                // skipped and no half-built signed copy is left behind.
                                if(infNFeSupl(Cmd_R, fn1x, iRTS) == 0)
                                    goto lb_caux;
                        }
                    }

                    // 209 and 210 only sign, so each signed file counts as one success without any
                    // call to a web service.
                    if(iRTS == 209 || iRTS == 210)
                        ret = ret + 1;
                    else
                        ret = ret + EnviaNFe1(DiaL, Cmd_R, iRTS, x509c2, (assina == 0 || useTmp == 1 ? fn1 : fn1x),
                                (useTmp == 1 ? fn1x : ""), fn2);
                }

				// Cleanup runs for every file, including ones skipped by a signing failure: the
				// source file and any ".tmp" companion are removed.
				lb_caux:
                BD1.remove2(fn1);
                BD1.remove2(fnTmp);
                // The signed copy in Dir2 is kept, except for a query, where it was only needed to
                // build the processed file.
                if(assina == 1 && useTmp == 1)
                    BD1.remove2(fn1x);

                // Only the first file in the list is handled for an event run.
                if(iRTS == 204) break;
            }

            // Only a 210 run shows a summary box here. The other actions report inside EnviaNFe1.
            if(iRTS == 210)
                if(ret >= 1)
                    BD1.MsgBoxInfo1("Assinado com sucesso.", "NFeWeb");
        }
        catch(Exception eC1)
        {
            // Any exception ends the loop. The result still reflects the files counted before it.
            BD1.MsgBoxStop1("Erro em NFeWeb:\n" + eC1.Message, "NFeWeb (Catch)");
        }

        lb_out:
        return (ret >= 1 ? 1 : 0);
    }

    /// <summary>
    /// Inserts infNFeSupl (model 65) or infMDFeSupl (model 58) right after the closing info tag of
    /// the signed file, for the actions that sign a document (201, 202, 203, 209, 210). It returns 1
    /// when nothing had to be done: other models or actions. It returns 0 on any failure and then
    /// deletes the file.
    /// </summary>
    public int infNFeSupl(Cmd1 cmd1, string fn2, int ctr)
    {
        int  ii, kk, jj;
        int  ret = 1;
        string s, ss, qr1, qrCode, urlChave, cUF, diaEmi, vNF, digVal, mod, hashTxt, caux;
        ClassBank CBk = new ClassBank();
        XmlDocument Xmldoc1 = new XmlDocument();

        // A load failure is not caught here and goes to NFeWeb's catch, so fn2 is not deleted in
        // that case.
        Xmldoc1.Load(fn2);

        mod = Xml2.GetTag2(Xmldoc1, "mod", 0);
        if((mod == m58 || mod == m65))
        {
            if(ctr == 201 || ctr == 202 || ctr == 203 || ctr == 209 || (ctr == 210))
            {
                ret = 0;

                // Service key for the URL lookup: "SVRS058" for MDF, otherwise sUF + "000" + mod,
                // so sUF "SP" with mod "65" gives "SP00065".
                cUF = (mod == m58 ? "SVRS0" + mod : (cmd1.sUF + "000" + mod));
                // Lookup codes 211 and 212 return the QR-code base address and the key query URL.
                // TpEmi9 turns tpEmis 9 into 1 for these lookups.
                qrCode = BD1.FindUrlWebServ(211, cUF, cmd1.verW, TpEmi9(cmd1.tpEmis), cmd1.tpAmb, 0); // Tag qrCode
                if(qrCode == "")
                {
					BD1.MsgBoxStop1("Endereço QR Code não encontrado.", (mod == m58 ? "infMDFeSupl" : "infNFeSupl"));
                    goto lb_out;
                }

                // MDF needs no urlChave, so "x" lets it pass the empty check. The MDF branch below
                // never writes it.
                urlChave = (mod == m58 ? "x" : BD1.FindUrlWebServ(212, cUF, cmd1.verW, TpEmi9(cmd1.tpEmis), cmd1.tpAmb, 0)); // Tag url
                if(urlChave == "")
                {
					BD1.MsgBoxStop1("Endereço consulta NF não encontrado.", "infNFeSupl");
                    goto lb_out;
                }

				s = Xml2.GetAtt1(Xmldoc1, (mod == m58 ? "infMDFe" : "infNFe"), "Id", 0); // 2.4.3 - Atributo Id com 50 dígitos (incluindo o prefixo "MDFe"), com a identificação da MDF-e que o QR-Code está sendo criado.
				// Drops the Id prefix: 4 characters for "MDFe" and 3 for "NFe", leaving only the
				// key.
				qr1 = s.Substring(mod == m58 ? 4 : 3);

                // Four QR forms are built, online (tpEmis up to 8) or offline (9) for each model.
                // For model 65 online the text is p=key|2|tpAmb|cscId|hash, and the hash input
                // joins cscId and cscCo with no separator. Any other tpEmis leaves qrCode empty.
                if(mod == m58 && cmd1.tpEmis <= 8)
                    qrCode = qrCode + "?" + "chMDFe=" + qr1 + "&" + "tpAmb=" + cmd1.tpAmb;
                else if(mod == m65 && cmd1.tpEmis <= 8)
                    qrCode = qrCode + "?p=" + qr1 + "|2|" + cmd1.tpAmb + "|" + cmd1.cscId + "|" + CBk.HashCode1(qr1 + "|2|" + cmd1.tpAmb + "|" + cmd1.cscId + cmd1.cscCo, 1, 0);
                else if(mod == m58 && cmd1.tpEmis == 9)
                {
                    hashTxt = "";
                    qrCode = qrCode + "?" + "chMDFe=" + qr1 + "&" + "tpAmb=" + cmd1.tpAmb + "&" + "sign=" + hashTxt;
                }
                else if(mod == m65 && cmd1.tpEmis == 9)
                {
                    // The offline model 65 form also carries the emission date converted by
                    // utctodat1, vNF and the DigestValue converted to hex. The same fields also go
                    // into the hash input.
                    s = Xml2.GetTag2(Xmldoc1, "dhEmi", 0);
                    diaEmi = Conio.utctodat1(s);

                    vNF = Xml2.GetTag2(Xmldoc1, "vNF", 0);

                    s = Xml2.GetTag2(Xmldoc1, "DigestValue", 0);
                    digVal = Conio.atohexa(s);

                    hashTxt = qr1 + "|2|" + cmd1.tpAmb + "|" + diaEmi + "|" + vNF + "|" + digVal + "|" + cmd1.cscId + cmd1.cscCo;
                    qrCode = qrCode + "?p=" + qr1 + "|2|" + cmd1.tpAmb + "|" + diaEmi + "|" + vNF + "|" + digVal + "|" + cmd1.cscId + "|" + CBk.HashCode1(hashTxt, 1, 0);
                }
                else
                    qrCode = "";

                // The supplement is inserted as text: the document is split just after the first
                // closing info tag and rebuilt around the new block.
                s = Xmldoc1.OuterXml;

                ss = (mod == m58 ? "</infMDFe>" : "</infNFe>");

                caux = "";
                jj = s.Length;
                kk = ss.Length;
                // Character-by-character search. On a match ii is moved past the tag, so it marks
                // where the second half starts.
                for(ii = 0; ii < jj; ii++)
                {
                    if(Conio.Substring2(s, ii, kk) == ss)
                    {
                        ii = ii + kk;
                        caux = Conio.Substring2(s, 0, ii);
                        break;
                    }
                }

                // If the closing tag is absent, ret stays 0 and the file is deleted at lb_out.
                if(caux == "")
					BD1.MsgBoxStop1("Tag " + ss + " não encontrada.", (mod == m58 ? "infMDFeSupl" : "infNFeSupl"));
                else
                {
                    if(mod == m58)
                        caux = caux + Xml2.fpXmlt1("infMDFeSupl") + Xml2.fpXmlsC("qrCodMDFe", qrCode) + Xml2.fpXmlt2("infMDFeSupl");

                    if(mod == m65)
                    {
                        caux = caux + Xml2.fpXmlt1("infNFeSupl") + Xml2.fpXmlsC("qrCode", qrCode) + Xml2.fpXmlsa("urlChave", urlChave) + Xml2.fpXmlt2("infNFeSupl");
                    }

                    // Everything after the closing tag is appended after the new block unchanged.
                    caux = caux + Conio.Substring2(s, ii, jj - ii);

					if(BD1.SaveFileW1(fn2, caux) == 0)
						BD1.MsgBoxStop1("Erro ao gravar o arquivo com o QR Code.", (mod == m58 ? "infMDFeSupl" : "infNFeSupl"));
					else
						ret = 1;
                }
            }
        }

        // On failure the signed copy is removed. Otherwise a later receipt or query run would find
        // it in Dir2 and skip re-signing.
        lb_out:
        if(ret == 0)
            BD1.remove2(fn2);

        return ret;
    }

    /// <summary>
    /// Sends one file and handles the reply, and may loop to poll a receipt or fetch a DPS result.
    /// It returns 1 when the reply counts as success and 0 otherwise, and shows one message box
    /// with the outcome. fn12 is deleted at the end unless iGeraArq was cleared.
    /// </summary>
    public int EnviaNFe1(DialogBox1 DiaL, Cmd1 cmd1, int ctr, X509Certificate2 x509c2, string fn12, string fnaux, string fna1)
    {
        int iGeraArq = 1;
        int iii, jjjj, aux2;
        int protNF = 0;
        int tipoDFe = 0;
        int retArq = 0;
        // A receipt reached from a send (103) may poll up to 15 times while the reply is 105. A
        // receipt run started directly gets a single poll.
        int numLoteQsn = (ctr == 201 ? 15 : 1);
        long ProtNSU = 0;

        string RetWS = "";
        string RetWS1 = "";
        string RetWS2 = "";
        string TagVers = "";
        string fl_nfe03, fl_nfe02;
        string VerArq = "";
        string auxAq;
        string RetWS_nfe05 = "";
        string nfeFinEnv, dirDFe;
        string bufTag;
        XmlDocument Xmldoc1 = new XmlDocument();
        XmlDocument Xmldoc2 = new XmlDocument();
        XmlNode oNode;

        try {
            BD1.SetStatus(DiaL, "Transmitindo");

            Xmldoc1.Load(fn12);

            // ndfe is the number (on send) or the key that is shown in the message. For tpNF above
            // 1 it is read from an empty tag name.
            string ndfe = Xml2.GetTag2(Xmldoc1, cmd1.tpNF == 0 ? (cmd1.mod == m58 ? (ctr == 201 ? "nMDF" : "chMDFe") : ctr == 201 ? "nNF" : "chNFe") : (cmd1.tpNF == 1 ? "nDPS" : ""), 0);

            // A receipt run started directly takes the version and the receipt number from the
            // file itself.
            if(cmd1.tpNF == 0 && ctr == 202)
            {
                TagVers = Xml2.GetAtt1(Xmldoc1, cmd1.mod == m58 ? "infMDFe" : "enviNFe", "versao", 0);
                RetWS2 = Xml2.GetTag2(Xmldoc1, "nRec", -1);
            }

            // The loop repeats only through continue, after ctr has been switched to 202 or 1203.
            // Every other path leaves by goto or by the break at the missing key.
            while(true)
            {
                #region LoteNF
                // Receipt polling builds its own request from TagVers and RetWS2, which the send
                // reply (cStat 103) or the file of a direct receipt run supplies. From the second
                // poll on it waits 1 s between calls.
                if(cmd1.tpNF == 0 && ctr == 202)
                {
                    protNF = protNF + 1;

                    BD1.SetStatus(DiaL, "Aguardando retorno " + protNF);
                    if(protNF >= 2)
                    {
                        System.Threading.Thread.Sleep(1000); // Aguarde 1000 ms
                    }

                    RetWS = Xml2.CabXml1Utf(0);
                    RetWS += Xml2.CabXml2NF1((cmd1.mod == m58 ? "consReciMDFe" : "consReciNFe"), (cmd1.mod == m58 ? 1 : 0), TagVers);
                    RetWS += Xml2.fpXmlsa("tpAmb", cmd1.tpAmb);
                    RetWS += Xml2.fpXmlsa("nRec", RetWS2);
                    RetWS += Xml2.fpXmlt2((cmd1.mod == m58 ? "consReciMDFe" : "consReciNFe"));
                }

                else if(cmd1.tpNF == 1 && ctr == 1203)
                {
                    RetWS = Xml2.CabXml1Utf(0)
                          + Xml2.fpXmlt1("A")
                          + Xml2.fpXmlsa("emit", RetWS1)
                          + Xml2.fpXmlsa("chNFSe", RetWS)
                          + Xml2.fpXmlt2("A");
                }
                else
                    RetWS = "";
                #endregion LoteNF

                Xmldoc1.PreserveWhitespace = false;

                // The request is either the file itself or the XML just built for a receipt poll
                // or a download.
                if(RetWS == "")
                    Xmldoc1.Load(fn12);
                else
                    Xmldoc1.LoadXml(RetWS);

                // Size limit on the serialized text: 2048000 characters for MDF and 500000 for NF.
                // An oversized file goes to lb_out, where it is deleted.
                if(cmd1.tpNF == 0 && Xmldoc1.OuterXml.Length > (cmd1.mod == m58 ? 2048000 : 500000))
                {
					BD1.MsgBoxStop1("Arquivo maior que " + (cmd1.mod == m58 ? "2048" : "500") + " kB não pode ser enviado.", NamAct(ctr));

                    goto lb_out;
                }

                // An empty reply means EnviaNFeWS has already shown the error. The input file is
                // then deleted at lb_out.
                RetWS = EnviaNFeWS(cmd1, ctr, x509c2, Xmldoc1, 0);
                if(RetWS == "")
                    goto lb_out;

                // Each raw reply is appended to a log file. Receipt polls use log index 1 and
                // everything else index 0.
                BD1.SaveFileW1(BD1.NameLog(ctr == 202 ? 1 : 0), RetWS + "\r\n");

                try
                {
                    Xmldoc2.LoadXml(RetWS);
                }
                catch(Exception ecc)
                {
					BD1.MsgBoxStop1("Erro ao carregar o retorno do web service.\n\n" + ecc.Message, NamAct(ctr) + " (Catch)");
                    goto lb_out;
                }

                BD1.SetStatus(DiaL, "Processando retorno");

                fl_nfe03 = fl_nfe02 = "";
                // The message starts with a test-environment note whenever tpAmb is not "1".
                RetWS_nfe05 = (cmd1.tpAmb == "1" ? "" : "Ambiente de teste " + cmd1.tpAmb + ".");

                if(cmd1.tpNF == 0)
                {
					// An event reply with a third cStat holds several results. aux2 2 then hides
					// the document number and the second status line.
					aux2 = (ctr == 204 && Xml2.GetTag2(Xmldoc2, "cStat", 2) != "" ? 2 : 1);

					// Index 0 holds the batch status and index 1 the first document's status. Both
					// feed the message and the branch choice below.
					fl_nfe03 = Xml2.GetTag2(Xmldoc2, "cStat", 0);
					RetWS = Xml2.GetTag2(Xmldoc2, "xMotivo", 0);

					fl_nfe02 = Xml2.GetTag2(Xmldoc2, "cStat", 1);
					RetWS1 = Xml2.GetTag2(Xmldoc2, "xMotivo", 1);

					if(ndfe != "" && aux2 == 1)
						RetWS_nfe05 += xMot1(RetWS_nfe05) + (ctr <= 202 ? (cmd1.mod == m58 ? "MDF " : "NF ") : "Chave ") + ndfe;

					// For a duplicate on send or receipt (see Cdr104), the batch line is left out
					// and only the document line is shown.
					if(!((ctr == 201 || ctr == 202) && Cdr104(fl_nfe03, fl_nfe02) == 1))
					{
						RetWS_nfe05 += xMot1(RetWS_nfe05) + fl_nfe03 + " - " + RetWS;
					}

					if((ctr != 203 && aux2 == 1) && !(fl_nfe02 == "" && RetWS1 == ""))
						RetWS_nfe05 += xMot1(RetWS_nfe05) + fl_nfe02 + " - " + RetWS1;

					// A duplicate send is handled as a receipt. Example: cStat 104 with 100 sets
					// ctr to 202, and the 100/150 branch below then builds the processed file from
					// fn12 without another call.
					if(ctr == 201 && Cdr104(fl_nfe03, fl_nfe02) == 1)
						ctr = 202;

					// Reply 103 carries nRec. The version is read from the sent file and the loop
					// restarts as a receipt poll. A missing version or nRec keeps the input file
					// and stops.
					if(ctr == 201 && fl_nfe03 == "103")
					{
						RetWS = cmd1.mod == m58 ? "infMDFe" : "enviNFe";
						TagVers = Xml2.GetAtt1(Xmldoc1, RetWS, "versao", 0);
						if(TagVers == "")
						{
							iGeraArq = 0;
							BD1.MsgBoxStop1("Versão " + RetWS + " não encontrada no arquivo enviado.", "Envio");
							goto lb_out;
						}

						RetWS2 = Xml2.GetTag2(Xmldoc2, "nRec", -1);
						if(RetWS2 == "")
						{
							iGeraArq = 0;
							BD1.MsgBoxStop1("Recibo do lote (nRec) não encontrado no retorno.\n\nUtilize a consulta da NF para ver o resultado.", "Envio");
							goto lb_out;
						}

						ctr = 202;
						continue;
					}
					else if(ctr == 202 && fl_nfe03 == "105")
					{
						// Status 105 polls again until protNF reaches numLoteQsn. After that the
						// file is kept and the user is sent to the query.
						if(protNF < numLoteQsn) continue;
						iGeraArq = 0;
						RetWS_nfe05 += "\nUtilize a consulta da NF para ver o resultado.";
					}
					else if((ctr == 202 || ctr == 203) && (fl_nfe02 == "100" || fl_nfe02 == "150"))
					{
						nfeFinEnv = NameXml900(cmd1.di3, fna1);
						// A query with no signed companion, or with the final file already in
						// Dir3, counts as success and writes nothing.
						if(ctr == 203 && BD1.FileExists(fnaux) == false)
						{
							retArq = 1;
							goto lb_carq;
						}

						if(ctr == 203 && BD1.FileExists(nfeFinEnv) == true)
						{
							retArq = 1;
							goto lb_carq;
						}
						// A query takes the document from the signed companion fnaux, while send
						// and receipt take it from the sent file.
						Xmldoc1.Load((ctr == 203 ? fnaux : fn12));

						bufTag = (cmd1.mod == m58 ? "infMDFe" : "enviNFe");

						VerArq = Xml2.GetAtt1(Xmldoc1, bufTag, "versao", 0);
						if(VerArq == "")
						{
							iGeraArq = 0;
							RetWS_nfe05 = RetWS_nfe05 + "\nVersão " + bufTag + " não encontrada no arquivo enviado.";
							goto lb_carq;
						}

						RetWS = Xml2.CabXml1Utf(0);
						RetWS += Xml2.CabXml2NF1((cmd1.mod == m58 ? "mdfeProc" : "nfeProc"), (cmd1.mod == m58 ? 1 : 0), VerArq);

						auxAq = (cmd1.mod == m58 ? "MDFe" : "NFe");
						// The fragment is appended and also kept in bufTag, so the empty check
						// tests the lookup rather than the whole request.
						RetWS += bufTag = Xml2.GetTag1(Xmldoc1, auxAq, -1);
						if(bufTag == "")
						{
							iGeraArq = 0;
							RetWS_nfe05 = RetWS_nfe05 + "\nTag " + auxAq + " não encontrada no arquivo enviado.";
							goto lb_carq;
						}

						auxAq = (cmd1.mod == m58 ? "protMDFe" : "protNFe");
						RetWS += bufTag = Xml2.GetTag1(Xmldoc2, auxAq, -1);
						if(bufTag == "")
						{
							iGeraArq = 0;
							RetWS_nfe05 = RetWS_nfe05 + "\nTag " + auxAq + " não encontrada no retorno.";
							goto lb_carq;
						}

						RetWS += Xml2.fpXmlt2((cmd1.mod == m58 ? "mdfeProc" : "nfeProc"));

						if(BD1.SaveFileW1(nfeFinEnv, RetWS) == 0)
						{
							iGeraArq = 0;
							RetWS_nfe05 += "\nErro ao gravar o arquivo XML final.";
							goto lb_carq;
						}

						retArq = 1;
					}
					else if(ctr == 203 && Conio.atoi(fl_nfe03) >= 1 && Conio.atoi(fl_nfe03) <= 199)
						retArq = 1;
					else if(ctr == 204)
					{
						Xmldoc1.Load(fn12);

						// tpEvento groups the event types. Group 0 with batch 128 and an accepted
						// document status is saved as procEventoNFe built from the sent evento and
						// the received retEvento.
						if(tpEvento(Xmldoc1, 0) == 0 && fl_nfe03 == "128" && (fl_nfe02 == "135" || fl_nfe02 == "136" || fl_nfe02 == "151" || fl_nfe02 == "155"))
						{
							VerArq = Xml2.GetAtt1(Xmldoc1, "envEvento", "versao", 0);
							if(VerArq == "")
							{
								iGeraArq = 0;
								RetWS_nfe05 = RetWS_nfe05 + "\nVersão envEvento não encontrada no arquivo enviado.";
								goto lb_carq;
							}

							RetWS = Xml2.CabXml1Utf(0);
							RetWS += Xml2.CabXml2NF1("procEventoNFe", 0, VerArq);

							RetWS += bufTag = Xml2.GetTag1(Xmldoc1, "evento", -1);
							if(bufTag == "")
							{
								iGeraArq = 0;
								RetWS_nfe05 = RetWS_nfe05 + "\nTag evento não encontrada no arquivo enviado.";
								goto lb_carq;
							}

							RetWS += bufTag = Xml2.GetTag1(Xmldoc2, "retEvento", -1);
							if(bufTag == "")
							{
								iGeraArq = 0;
								RetWS_nfe05 = RetWS_nfe05 + "\nTag retEvento não encontrada no retorno.";
								goto lb_carq;
							}

							RetWS += Xml2.fpXmlt2("procEventoNFe");

							nfeFinEnv = NameXml900(cmd1.di3, fna1);
							if(BD1.SaveFileW1(nfeFinEnv, RetWS) == 0)
							{
								iGeraArq = 0;
								RetWS_nfe05 += "\nErro ao gravar o arquivo XML final.";
								goto lb_carq;
							}

							retArq = 1;
						}
						else if(tpEvento(Xmldoc1, 0) == 1 && fl_nfe03 == "128")
						{
							// Group 1 writes one report line per chNFe in the reply. cStat and
							// xMotivo are read one index higher because index 0 is the batch
							// status.
							aux2 = -1;
							while((RetWS = Xml2.GetTag2(Xmldoc2, "chNFe", aux2 = aux2 + 1)) != "")
								SaveTr4Evento(RetWS, Xml2.GetTag2(Xmldoc2, "cStat", aux2 + 1), Xml2.GetTag2(Xmldoc2, "xMotivo", aux2 + 1));

							retArq = 1;
						}
						else if(tpEvento(Xmldoc1, 0) == 2 && (fl_nfe03 == "134" || fl_nfe03 == "135" || fl_nfe03 == "136"))
							retArq = 1;
					}
					else if(ctr == 205 && fl_nfe03 == "102")
					{
						nfeFinEnv = NameXml900(cmd1.di3, fna1);
						RetWS = Xmldoc2.OuterXml;
						if(BD1.SaveFileW1(nfeFinEnv, RetWS) == 0)
						{
							iGeraArq = 0;
							RetWS_nfe05 += "\nErro ao gravar o arquivo XML final.";
							goto lb_carq;
						}
						retArq = 1;
					}
					else if(ctr == 206)
						retArq = 1;
					else if(ctr == 208)
					{
						// ultNSU and maxNSU are written to the report as type 2 and type 3 lines.
						// Status 137 or 138 counts as success, but only 138 carries documents to
						// unpack.
						RetWS = Xml2.GetTag2(Xmldoc2, "ultNSU", 0);
						ProtNSU = Conio.atol(RetWS);
						if(RetWS != "") RetWS_nfe05 = RetWS_nfe05 + "\nÚltimo NSU pesquisado: " + ProtNSU;
						SaveTr4DistDFe("2", Conio.ltoa(ProtNSU), "", "", "ULTIMO", "", "NSU", "");

						RetWS = Xml2.GetTag2(Xmldoc2, "maxNSU", 0);
						ProtNSU = Conio.atol(RetWS);
						if(RetWS != "") RetWS_nfe05 = RetWS_nfe05 + "\nMáximo NSU disponível: " + ProtNSU;
						SaveTr4DistDFe("3", Conio.ltoa(ProtNSU), "", "", "MAXIMO", "", "NSU", "");

						if(fl_nfe03 == "137" || fl_nfe03 == "138")
							retArq = 1;

						if(fl_nfe03 != "138")
							goto lb_carq;

						// Scratch folder for the unpacked documents. It is removed with deltree
						// once all of them are handled.
						nfeFinEnv = BD1.GetTmpWinDir() + "\\ElrivikDFe";

						BD1.mkdir(nfeFinEnv);

						jjjj = 0;
						// jjjj counts from 1 and names the files, while the docZip index is jjjj -
						// 1.
						while((RetWS = Xml2.GetTag2(Xmldoc2, "docZip", (jjjj = jjjj + 1) - 1)) != "")
						{
							BD1.SetStatus(DiaL, "Gravando arquivo " + jjjj);

							ProtNSU = Conio.atol(Xml2.GetAtt1(Xmldoc2, "docZip", "NSU", jjjj - 1));
							byte[] kil;

							kil = Convert.FromBase64String(RetWS);

							RetWS = nfeFinEnv + "\\" + Conio.itoa2(jjjj) + ".zip";
							RetWS1 = nfeFinEnv + "\\" + Conio.itoa2(jjjj) + ".xml";

							BD1.SaveFileW1(RetWS, Conio.bytetostr(kil));

							// An unzip failure writes an error line and moves to the next
							// document, leaving its zip in the scratch folder until deltree.
							if(BD1.ExtractZipFile(RetWS, RetWS1) != 0)
							{
								SaveTr4DistDFe("1", "0", "", "", "ERRO AO DESCOMPACTAR ARQUIVO", "", "MSG", "");
								retArq = 2;
								goto lb_next;
							}

							BD1.remove2(RetWS);

							Xmldoc1.Load(RetWS1);

							auxAq = Xml2.GetTag2(Xmldoc1, "chNFe", 0);
							// The file name is the chNFe of the document, or "NSU" plus its NSU
							// when the document has no key.
							RetWS = (auxAq != "" ? auxAq : "NSU" + ProtNSU);

							// Each kind goes to its own subfolder of Dir3 (NF, Resumo, Evento,
							// DFe), split further by the date tag in NameXmlDi4. The suffix keeps
							// summaries and events from overwriting the full document.
							if(Xml2.GetTag2(Xmldoc1, "nfeProc", 0) != "")
							{
								tipoDFe = 0;
								dirDFe = NameXmlDi4(cmd1.di3, "NF", Xmldoc1, "dhEmi");
								RetWS = NameXml900(dirDFe, RetWS);
							}
							else if(Xml2.GetTag2(Xmldoc1, "cteProc", 0) != "")
							{
								tipoDFe = 0;
								dirDFe = NameXmlDi4(cmd1.di3, "NF", Xmldoc1, "dhEmi");
								RetWS = NameXml900(dirDFe, RetWS);
							}
							else if(Xml2.GetTag2(Xmldoc1, "resNFe", 0) != "")
							{
								tipoDFe = 1;
								dirDFe = NameXmlDi4(cmd1.di3, "Resumo", Xmldoc1, "dhEmi");
								RetWS = NameXml900(dirDFe, RetWS + "-resNFe");
							}
							else if(Xml2.GetTag2(Xmldoc1, "procEventoNFe", 0) != "")
							{
								tipoDFe = 2;
								dirDFe = NameXmlDi4(cmd1.di3, "Evento", Xmldoc1, "dhEvento");
								RetWS = NameXml900(dirDFe, RetWS + "-procEventoNFe." + ProtNSU);
							}
							else if(Xml2.GetTag2(Xmldoc1, "resEvento", 0) != "")
							{
								tipoDFe = 3;
								dirDFe = NameXmlDi4(cmd1.di3, "Evento", Xmldoc1, "dhEvento");
								RetWS = NameXml900(dirDFe, RetWS + "-resEvento." + ProtNSU);
							}
							else
							{
								tipoDFe = 9;
								dirDFe = NameXmlDi4(cmd1.di3, "DFe", Xmldoc1, "dhEvento");
								RetWS = NameXml900(dirDFe, RetWS + "-DFe." + ProtNSU);
							}

							// A copy or unzip failure marks retArq 2 and continues with the
							// next document. After the loop it is reported once and turned back
							// into 1.
							if(BD1.CopyFile2(RetWS1, RetWS) != 0)
							{
								SaveTr4DistDFe("1", "0", "", "", "ERRO AO COPIAR ARQUIVO", "", "MSG", "");
								retArq = 2;
							}
							else
							{
								BD1.remove2(RetWS1);
								// Success line of type "0": date, name and value come from the
								// emission tags for documents and from the event tags for events,
								// with value "0.00".
								SaveTr4DistDFe("0", Conio.ltoa(ProtNSU), auxAq, Xml2.GetTag2(Xmldoc1, (tipoDFe <= 1 ? "dhEmi" : "dhEvento"), 0), Xml2.GetTag2(Xmldoc1, (tipoDFe <= 1 ? "xNome" : "xEvento"), 0), (tipoDFe <= 1 ? Xml2.GetTag2(Xmldoc1, "vNF", 0) : "0.00"),
								(tipoDFe == 0 ? "NF" : tipoDFe == 1 ? "NFR" : tipoDFe == 2 ? "EV" : tipoDFe == 3 ? "EVR" : ""), RetWS);
							}

							lb_next:;
						}

						BD1.deltree(nfeFinEnv);

						if(retArq == 2)
						{
							RetWS_nfe05 += "\nErro ao descompactar ou copiar arquivo.";
							retArq = 1;
						}
					}

                    goto lb_carq;
                }
                else if(cmd1.tpNF == 1)
                {
					// DPS replies are read generically: each child of the last node is checked by
					// its opening tag text.
					RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "DPS " + ndfe;

					fl_nfe03 = "";
					oNode = Xmldoc2.LastChild;
					for(iii = 0; iii < oNode.ChildNodes.Count; iii++)
					{
						RetWS = oNode.ChildNodes[iii].OuterXml;
						RetWS1 = oNode.ChildNodes[iii].InnerText;

						// The first codigo becomes the status, and every codigo and
						// description-like element is added to the message.
						if(Conio.strnicmp(RetWS, "<codigo>", 8) == 0)
						{
							if(fl_nfe03 == "") fl_nfe03 = RetWS1;
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + RetWS1;
						}

						if(Conio.strnicmp(RetWS, "<descricao>", 11) == 0 ||
						   Conio.strnicmp(RetWS, "<complemento>", 13) == 0 ||
						   Conio.strnicmp(RetWS, "<mensagem>", 10) == 0 ||
						   Conio.strnicmp(RetWS, "<parametros>", 12) == 0 ||
						   Conio.strnicmp(RetWS, "<body", 5) == 0)
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + Conio.ConvUtf8Ansi(RetWS1);
					}

					// Only send, query and download with no code or code "201" go on. Anything
					// else goes to lb_save, which saves only on "OK", so it just reports.
					if(!(ctr == 201 || ctr == 203 || ctr == 1203) || (fl_nfe03 != "" && fl_nfe03 != "201"))
						goto lb_save;

					if(ctr == 203)
					{
						RetWS = Xml2.GetTag2(Xmldoc2, "chaveAcesso", 0);
						// A query reply without chaveAcesso leaves the loop and reports that no
						// key was returned.
						if(RetWS == "") break;

						// emit from the request is carried into the download request and checked
						// again at lb_save.
						RetWS1 = Xml2.GetTag2(Xmldoc1, "emit", 0);

						ctr = 1203; // NFSe agora sim
						continue;
					}
					else
					{
						// Send and download both return the document as gzip in base64. It is
						// written to "nf1.tmp" in the temp folder and unpacked to "nf2.xml".
						RetWS = Xml2.GetTag2(Xmldoc2, "nfseXmlGZipB64", 0);
						if(RetWS == "")
						{
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "A tag nfseXmlGZipB64 não existe no arquivo retorno.";
							goto lb_carq;
						}

						fl_nfe02 = NameXml203(BD1.GetTmpWinDir(), "nf1");
						nfeFinEnv = NameXml900(BD1.GetTmpWinDir(), "nf2");

						BD1.SaveFileW1(fl_nfe02, Conio.bytetostr(Convert.FromBase64String(RetWS)));

						if(BD1.ExtractZipFile(fl_nfe02, nfeFinEnv) != 0)
						{
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "Erro ao descompactar o arquivo XML.";
							goto lb_carq;
						}

						BD1.remove2(fl_nfe02);

						try
						{
							Xmldoc2.Load(nfeFinEnv);
						}
						catch(Exception eC3)
						{
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "Erro ao carregar o arquivo XML.\n" + eC3.Message;
							goto lb_carq;
						}

						RetWS = Xml2.GetTag2(Xmldoc2, "nNFSe", 0);
						if(RetWS != "")
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "NF " + RetWS;
						else
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "Número da NF (nNFSe) não retornado.";

						RetWS = Xml2.GetAtt1(Xmldoc2, "infNFSe", "Id", 0);
						if(RetWS == "")
							RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "Código da NF (infNFSe - Id) não retornado.";

						BD1.remove2(nfeFinEnv);

						// "OK" is the marker lb_save tests for. Codes from the reply never equal
						// it.
						fl_nfe03 = "OK";

						RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "Autorizado o uso da NF.";
					}

					lb_save:
					if((ctr == 201 || ctr == 1203) && fl_nfe03 == "OK")
					{
						nfeFinEnv = NameXml900(cmd1.di3, fna1);

						// A download saves the file only when emit is "0". Otherwise, or when the
						// final file already exists, it succeeds without writing.
						if(ctr == 1203 && Xml2.GetTag2(Xmldoc1, "emit", 0) != "0")
						{
							retArq = 1;
							goto lb_carq;
						}

						if(ctr == 1203 && BD1.FileExists(nfeFinEnv))
						{
							retArq = 1;
							goto lb_carq;
						}

						RetWS1 = Xml2.GetTag1(Xmldoc2, "NFSe", -1);
						// When an NFSe element is found, only it is saved, behind a header chosen
						// from DetectaUtf. Otherwise the whole unpacked document is saved.
						RetWS = (RetWS1 == "" ? Xmldoc2.OuterXml : Xml2.CabXml1Utf(Conio.DetectaUtf(RetWS1) == 2 ? 1 : 0) + RetWS1);

						if(BD1.SaveFileW1(nfeFinEnv, RetWS) == 0)
						{
							iGeraArq = 0;
							RetWS_nfe05 = RetWS_nfe05 + "\nErro ao gravar o arquivo XML final.";
						}
						else
							retArq = 1;
					}

                    goto lb_carq;
                }

                // tpNF above 1 has no reply handling and ends with retArq 0.
                goto lb_carq;
            }

			// Reached only through the break when a query reply has no key.
			RetWS_nfe05 = RetWS_nfe05 + xMot1(RetWS_nfe05) + "A chave da NF não foi retornada.";

            lb_carq:

            BD1.SetStatus(DiaL, "Fim");
            // Every final message ends with CerD.ValCert's certificate text. The status action
            // also appends Mail.ProtST2.
            RetWS_nfe05 = RetWS_nfe05 + CerD.ValCert(x509c2, 1) + (ctr == 206 ? Mail.ProtST2() : "");

            if(retArq == 0)
                BD1.MsgBoxStop1(RetWS_nfe05, NamAct(ctr));
            else
                BD1.MsgBoxInfo1(RetWS_nfe05, NamAct(ctr));
        }
        catch(Exception ecc)
        {
            RetWS = "Erro em EnviaNFe1:\n" + ecc;
			BD1.MsgBoxStop1(RetWS, NamAct(ctr) + " (Catch)");
        }

        // fn12 is kept only when iGeraArq was cleared: missing version, nRec or tags, a failed
        // save, or a 105 that was never resolved.
        lb_out:
        if(iGeraArq == 1)
            BD1.remove2(fn12);

        return retArq;
    }

    /// <summary>
    /// Returns 1 for batch 104, or for 100 in both places. Example: ("104", "217") gives 1, ("100",
    /// "100") gives 1 and ("100", "") gives 0.
    /// </summary>
    public int Cdr104(string cdr1, string cdr2) // Duplicidades
    {
        return (cdr1 == "104" || (cdr1 == "100" && cdr2 == "100") ? 1 : 0);
    }

    /// <summary>
    /// Separator used when building messages: a newline only when text is already present, so the
    /// first line has no leading break.
    /// </summary>
    public string xMot1(string s)
    {
        return (s != "" ? "\n" : "");
    }

    /// <summary>
    /// Maps tpEmis 9 to 1 for service lookups. Every other value passes through unchanged, so 6
    /// still selects SVCAN.
    /// </summary>
    public int TpEmi9(int tpEmis)
    {
        return (tpEmis == 9 ? 1 : tpEmis);
    }

    /// <summary>
    /// Groups the event type read at index i: 0 for 110111/110110, 1 for
    /// 210200/210210/210220/210240, 2 for 110112 and 9 for anything else. EnviaNFeWS and EnviaNFe1
    /// branch on these groups.
    /// </summary>
    public int tpEvento(XmlDocument Xmldoc1, int i)
    {
        string s = Xml2.GetTag2(Xmldoc1, "tpEvento", i);
        return ((s == "110111" || s == "110110") ? 0 : (s == "210200" || s == "210210" || s == "210220" || s == "210240") ? 1 : (s == "110112") ? 2 : 9);
    }

    /// <summary>
    /// Title for message boxes. 1203 shares "Consulta" with 203, and unknown codes get "NF".
    /// </summary>
    public string NamAct(int a)
    {
        return (a == 201 ? "Envio" : a == 202 ? "Retorno" : (a == 203 || a == 1203) ? "Consulta" : a == 204 ? "Evento" : a == 205 ? "Inutilização" : a == 206 ? "Status" : a == 208 ? "Distribuição" : a == 209 ? "Assinar Off-line" : a == 210 ? "Assinar Xml" : "NF");
    }

    /// <summary>
    /// Cuts at the first dot, so "a.b.xml" gives "a". A name with no dot is returned whole.
    /// </summary>
    public string NameXml100(string s1) // Substitui a extensão do arquivo (.???) por nada e retorna o resultado
    {
        int i;
        string s = s1;
        for(i = 0; i < s1.Length; i++)
        {
            if(s1[i] == '.')
            {
                s = s1.Substring(0, i);
                break;
            }
        }
        return s;
    }

    /// <summary>
    /// Builds dir\name.tmp. NameXml900 builds the ".xml" counterpart the same way.
    /// </summary>
    public string NameXml203(string dir, string s)
    {
        return (dir + "\\" + s + ".tmp");
    }

    public string NameXml900(string dir, string s)
    {
        return (dir + "\\" + s + ".xml");
    }

    /// <summary>
    /// Creates the optional subfolder, then year and month folders taken from characters 0–3 and
    /// 5–6 of the tag value. Example: a value "ABCD-EF..." under di3 "D" with dir "NF" gives
    /// "D\NF\ABCD\EF". Values shorter than 7 characters stop at "D\NF".
    /// </summary>
    public string NameXmlDi4(string di3, string dir, XmlDocument Xmldoc1, string tag)
    {
        string s2, s3;

        string s1 = Xml2.GetTag2(Xmldoc1, tag, 0);

        if(dir != "")
        {
            di3 = di3 + "\\" + dir;
            BD1.mkdir(di3);
        }

        if(s1.Length >= 7)
        {
            s2 = Conio.Substring2(s1, 0, 4);
            s3 = Conio.Substring2(s1, 5, 2);
            di3 = di3 + "\\" + s2;
            BD1.mkdir(di3);
            di3 = di3 + "\\" + s3;
            BD1.mkdir(di3);
        }

        return di3;
    }

    public string NameXmlDir()
    {
        return ("*.xml");
    }

    /// <summary>
    /// Report line of fixed widths 45 + 4 + 50 = 99 characters, passed through chkstr and cut to
    /// 99, then appended to the NameTr4 file.
    /// </summary>
    public int SaveTr4Evento(string cha, string cdr, string mot)
    {
        string s = Conio.PutStr(cha, 45) + Conio.PutStr(cdr, 4) + Conio.PutStr(mot, 50);
        s = Conio.Substring2(Conio.chkstr(s), 0, 99);
        return BD1.SaveFileA1(BD1.NameTr4(), s + "\r\n");
    }

    /// <summary>
    /// Distribution report line: widths 1 + 15 + 44 + 10 + 40 + 15 + 3 + 200 add up to 328, and the
    /// result is cut to that length. typ "0" marks a saved document, "1" an error and "2"/"3" the
    /// NSU limits.
    /// </summary>
    public int SaveTr4DistDFe(string typ, string nsu, string cha, string dat, string nam, string val, string sig, string arq)
    {
        string s = Conio.PutStr(typ, 1) + Conio.PutStr(nsu, 15) + Conio.PutStr(cha, 44) + Conio.PutStr(dat, 10) + Conio.PutStr(nam, 40) + Conio.PutStr(val, 15) + Conio.PutStr(sig, 3) + Conio.PutStr(arq, 200);
        s = Conio.Substring2(Conio.chkstr(s), 0, 328);
        return BD1.SaveFileA1(BD1.NameTr4(), s + "\r\n");
    }

    /// <summary>
    /// Returns the reply XML as text, or "" after showing an error box. Errors include a missing
    /// URL, a failed call or an action with no mapped service. test is not read.
    /// </summary>
    public string EnviaNFeWS(Cmd1 cmd1, int ctr, X509Certificate2 x509c2, XmlDocument Xmldoc1, int test)
    {
        int ctrnfe, temEnvDPEC, tpEm9;
        int retA = 0;
        int cy_env = 0;
        int tpWs = 0;
        string ret = "";
        string WebServWS, sU;
        XmlNode oNode;
        NFeAutorizacao4 autorizacao;
        NFeRetAutorizacao4 retAutorizacao;
        NFeConsultaProtocolo4 consultaProtocolo;
        NFe4SP400P.NFeRecepcaoEvento4 recepcaoEvento;
		NFe4AN400P.NFeRecepcaoEvento4 recepcaoEventoAN;
		NFeInutilizacao4 inutilizacao;
        NFeStatusServico4 statusServico;
        NFeDistribuicaoDFe distribuicaoDFe;

        MDFeRecepcaoSinc mdfeRecepcaoSinc;
        MDFeConsulta mdfeConsulta;
        MDFeRecepcaoEvento mdfeRecepcaoEvento;
        MDFeStatusServico mdfeStatusServico;
		NFSev100 nfse;

        try
        {
            if(cmd1.tpNF == 0)
            {   // Modelo das NF
                ctrnfe = ctr;
                // Events of group 1 are marked 214 so that they go to the national AN service
                // instead of the state one.
                temEnvDPEC = ((ctr == 204 && tpEvento(Xmldoc1, 0) == 1) ? 214 : ctr);
                tpEm9 = TpEmi9(cmd1.tpEmis);
                cy_env = (cmd1.mod == m58 ? 58 : 55);

                // Service key: "SVRS058" for MDF. For NF it is "AN00000" for national events and
                // distribution, the state key with tpWs 1 for tpEmis 1 or 9, "SVCAN" plus mod for
                // tpEmis 6, and "SVCRS" plus mod for every other value.
                if(cmd1.mod == m58)
                    sU = "SVRS0" + cmd1.mod;
				else
				{
					if(temEnvDPEC == 214 || ctr == 208)
						sU = "AN00000";
					else if(tpEm9 == 1)
					{
						sU = cmd1.sUF + "000" + cmd1.mod;
						tpWs = 1;
					}
					else
						sU = (tpEm9 == 6 ? "SVCAN" : "SVCRS") + cmd1.mod;
				}
			}
			else
            {   // Modelo das NFSE
                // NFSe-style paths always look up the URL of action 201, keyed by "BR00000" for
                // tpNF 1 or by cMun otherwise.
                ctrnfe = 201;
                temEnvDPEC = ctr;
                tpEm9 = cmd1.tpEmis;
                sU = (cmd1.tpNF == 1 ? "BR00000" : cmd1.cMun);
            }

            WebServWS = BD1.FindUrlWebServ(ctrnfe, sU, cmd1.verW, tpEm9, cmd1.tpAmb, tpWs);
            if(WebServWS == "" && cmd1.tpNF == 0) // Modelo das NF
            {
				BD1.MsgBoxStop1("Endereço web service não encontrado para:\n\nUF " + cmd1.sUF + ", mod " + cmd1.mod + ", tpEmis " + cmd1.tpEmis + ", tpAmb " + cmd1.tpAmb + ", versão " + cmd1.verW + " e ação " + ctrnfe + ".", NamAct(ctr));
                retA = 1;
                goto lb_out;
            }

            if(WebServWS == "" && cmd1.tpNF >= 1)
            {
				BD1.MsgBoxStop1("Endereço web service não encontrado para:\n\ncMun " + cmd1.cMun + ", tpAmb " + cmd1.tpAmb + ", versão " + cmd1.verW + " e ação " + ctrnfe + ".", NamAct(ctr));
                retA = 1;
                goto lb_out;
            }

			// cy_env is 55 for every model other than "58", so model 65 uses these same NF
			// services.
			if(cy_env == 55 && ctr == 201)
			{
			    try
			    {
                    autorizacao = new NFeAutorizacao4();
                    autorizacao.Url = WebServWS;

                    autorizacao.ClientCertificates.Add(x509c2);

                    oNode = autorizacao.nfeAutorizacaoLote(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec1)
                {
                    retA = 1;
					ret = ec1.Message;
                }
			}
            else if(cy_env == 55 && ctr == 202)
            {
				try
				{
                    retAutorizacao = new NFeRetAutorizacao4();
                    retAutorizacao.Url = WebServWS;

                    retAutorizacao.ClientCertificates.Add(x509c2);

                    oNode = retAutorizacao.nfeRetAutorizacaoLote(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec2)
                {
                    retA = 1;
                    ret = ec2.Message;
                }
            }
            else if(cy_env == 55 && ctr == 203)
            {
				try
				{
                    consultaProtocolo = new NFeConsultaProtocolo4();
                    consultaProtocolo.Url = WebServWS;

                    consultaProtocolo.ClientCertificates.Add(x509c2);

                    oNode = consultaProtocolo.nfeConsultaNF(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec3)
                {
                    retA = 1;
                    ret = ec3.Message;
                }
            }
            else if(cy_env == 55 && temEnvDPEC == 204)
            {
				try
				{
					recepcaoEvento = new NFe4SP400P.NFeRecepcaoEvento4();
                    recepcaoEvento.Url = WebServWS;

                    recepcaoEvento.ClientCertificates.Add(x509c2);

                    oNode = recepcaoEvento.nfeRecepcaoEvento(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec4)
                {
                    retA = 1;
                    ret = ec4.Message;
                }
            }
            else if(cy_env == 55 && temEnvDPEC == 214)
            {
				try
				{
					recepcaoEventoAN = new NFe4AN400P.NFeRecepcaoEvento4();
                    recepcaoEventoAN.Url = WebServWS;

                    recepcaoEventoAN.ClientCertificates.Add(x509c2);

                    oNode = recepcaoEventoAN.nfeRecepcaoEventoNF(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec5)
                {
                    retA = 1;
                    ret = ec5.Message;
                }
            }
            else if(cy_env == 55 && ctr == 205)
            {
				try
				{
                    inutilizacao = new NFeInutilizacao4();
                    inutilizacao.Url = WebServWS;

                    inutilizacao.ClientCertificates.Add(x509c2);

                    oNode = inutilizacao.nfeInutilizacaoNF(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec6)
                {
                    retA = 1;
                    ret = ec6.Message;
                }
            }
            else if(cy_env == 55 && ctr == 206)
            {
				try
				{
					statusServico = new NFeStatusServico4();
                    statusServico.Url = WebServWS;

                    statusServico.ClientCertificates.Add(x509c2);

                    oNode = statusServico.nfeStatusServicoNF(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec7)
                {
                    retA = 1;
                    ret = ec7.Message;
                }
            }
            else if(cy_env == 55 && ctr == 208)
            {
				try
				{
                    distribuicaoDFe = new NFeDistribuicaoDFe();
                    distribuicaoDFe.Url = WebServWS;

                    distribuicaoDFe.ClientCertificates.Add(x509c2);

                    oNode = distribuicaoDFe.nfeDistDFeInteresse(Xmldoc1.DocumentElement);
                    ret = oNode.OuterXml;
                }
                catch(Exception ec8)
                {
                    retA = 1;
                    ret = ec8.Message;
                }
            }
			else if(cy_env == 58 && ctr == 201)
			{
				try
				{
                    mdfeRecepcaoSinc = new MDFeRecepcaoSinc();
                    mdfeRecepcaoSinc.Url = WebServWS;

                    mdfeRecepcaoSinc.ClientCertificates.Add(x509c2);

                    // The MDF send passes the whole document compressed to a base64 string instead
                    // of an element.
                    oNode = mdfeRecepcaoSinc.mdfeRecepcao(BD1.CompactZipStr64(Xmldoc1.OuterXml));
                    ret = oNode.OuterXml;
                }
                catch(Exception ec10)
                {
                    retA = 1;
                    ret = ec10.Message;
                }
			}
			else if(cy_env == 58 && ctr == 203)
			{
				try
				{
					mdfeConsulta = new MDFeConsulta();
					// MDF services other than send need a header carrying cUF and verW.
					MDFe3SVRS300P.mdfeCabecMsg cabecConsulta = new MDFe3SVRS300P.mdfeCabecMsg();
					cabecConsulta.cUF = cmd1.cUF;
					cabecConsulta.versaoDados = cmd1.verW;
					mdfeConsulta.mdfeCabecMsgValue = cabecConsulta;

					mdfeConsulta.Url = WebServWS;

					mdfeConsulta.ClientCertificates.Add(x509c2);

					oNode = mdfeConsulta.mdfeConsultaMDF(Xmldoc1.DocumentElement);
					ret = oNode.OuterXml;
				}
				catch(Exception ec3)
				{
					retA = 1;
					ret = ec3.Message;
				}
			}
			else if(cy_env == 58 && temEnvDPEC == 204)
			{
				try
				{
					mdfeRecepcaoEvento = new MDFeRecepcaoEvento();
					MDFe4SVRS300P.mdfeCabecMsg cabecEvento = new MDFe4SVRS300P.mdfeCabecMsg();
					cabecEvento.cUF = cmd1.cUF;
					cabecEvento.versaoDados = cmd1.verW;
					mdfeRecepcaoEvento.mdfeCabecMsgValue = cabecEvento;

					mdfeRecepcaoEvento.Url = WebServWS;

					mdfeRecepcaoEvento.ClientCertificates.Add(x509c2);

					oNode = mdfeRecepcaoEvento.mdfeRecepcaoEvento(Xmldoc1.DocumentElement);
					ret = oNode.OuterXml;
				}
				catch(Exception ec9)
				{
					retA = 1;
					ret = ec9.Message;
				}
			}

			else if(cy_env == 58 && ctr == 206)
			{
				try
				{
					mdfeStatusServico = new MDFeStatusServico();
					MDFe6SVRS300P.mdfeCabecMsg cabecStatus = new MDFe6SVRS300P.mdfeCabecMsg();
					cabecStatus.cUF = cmd1.cUF;
					cabecStatus.versaoDados = cmd1.verW;
					mdfeStatusServico.mdfeCabecMsgValue = cabecStatus;

					mdfeStatusServico.Url = WebServWS;

					mdfeStatusServico.ClientCertificates.Add(x509c2);

					oNode = mdfeStatusServico.mdfeStatusServicoMDF(Xmldoc1.DocumentElement);
					ret = oNode.OuterXml;
				}
				catch(Exception ec11)
				{
					retA = 1;
					ret = ec11.Message;
				}
			}
			else if((cmd1.tpNF == 1 && ctr == 201) || ctr == 203 || ctr == 1203 || ctr == 204)
			{
				try
				{
					nfse = new NFSev100();
					retA = (nfse.Envio(ctr, WebServWS, x509c2, Xmldoc1, ref ret) == 1 ? 0 : 1);
				}
				catch(Exception ec99)
				{
					retA = 1;
					ret = ec99.Message;
				}
			}
            else
				retA = 2;

            // Failures are reported here with the certificate text and URL. The caller only sees
            // the empty result.
            if(retA == 1)
				BD1.MsgBoxStop1("Erro na conexão.\n" + ret + CerD.ValCert(x509c2, 1) + (ctr == 206 ? Mail.ProtST2() : "") + "\n\nURL:" + WebServWS, NamAct(ctr) + " (Catch)");
            else if(retA == 2)
				BD1.MsgBoxStop1("A ação " + ctr + " não está programada.", NamAct(ctr));
        }
		catch(Exception ec)
		{
			BD1.MsgBoxStop1("Erro em EnviaNFeWS:\n" + ec, NamAct(ctr) + " (Catch)");
			retA = 1;
        }

        lb_out:
        return (retA == 0 ? ret : "");
    }
}
