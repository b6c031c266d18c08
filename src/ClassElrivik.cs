/*
 * Queries a remote SOAP service with parameters taken from command items and reports the outcome
 * through a return file. AutClient checks a client and turns the tags in the reply into a
 * "1"-headed list of "Tag.value" lines. AreaClient uploads the contents of a local file under a
 * remote name. Both methods return 1 on success; otherwise they write an error text to the same
 * return file named by BD1.NameRet().
 */
using System;
using System.Xml;
using System.Web.Services.Protocols;

public class ClassElrivik
{
    private ClassConio Conio = new ClassConio();
    private ClassBD1   BD1   = new ClassBD1();
    private ClassXml   Xml2  = new ClassXml();

    /// <summary>
    /// Returns 1 only when all four required items are present, the service answers, and the result
    /// file is written. In every other case the return file holds CmdRet, which is "E9" if an item
    /// was missing.
    /// </summary>
    public int AutClient()  //Autenticador externo, autoupdate e termo distância
    {   //Interpreta a Ws
        int    Ret=0, Pos=0, lPos;
        string X;
        string Dat, Val, Ace, Pri, Web, Ver, Msg, Ms2;
        string Layout = "", pNum = "", pVer = "", Code = "", Obs1;
        string CmdRet = "E9";
        XmlDocument Xml1 = new XmlDocument();
        XmlNode     XmlOuter;
        Elrivik100.AutClientA aClient1=new Elrivik100.AutClientA();

        try
        {
            if ((Layout = Conio.GetCmdItem1("Layout")) != "")
            if ((pNum   = Conio.GetCmdItem1("pNum"  )) != "")
            if ((pVer   = Conio.GetCmdItem1("pVer"  )) != "")
            if ((Code   = Conio.GetCmdItem1("Code"  )) != "")
             {
                 Obs1 = Conio.GetCmdItem1("Obs1");
                 // The same four values travel both in the query string and as call arguments.
                 aClient1.Url = "http://www.vendor-service.example/cliente/server1.php?a=" + Layout + "&b=" + 
                     pNum + "&c=" + pVer + "&d=" + Code;
                 aClient1.Timeout = 60000;
                 XmlOuter = aClient1.AutClient1(Layout, pNum, pVer, Code, Obs1);
                 // Pos marks progress for the error code, so "E0" means the call itself failed and
                 // "E1" means the reply failed to parse or be stored.
                 Pos = 1;
                 X = XmlOuter.OuterXml; Xml1.LoadXml(X);

                // Mensagem

                 X = "1\r\n";
                 Dat = Xml2.GetTag2(Xml1, "Dat", 0); if (Dat != "") X=X+"Dat." + Dat + "\r\n";
                 Val = Xml2.GetTag2(Xml1, "Val", 0); if (Val != "") X=X+"Val." + Val + "\r\n";
                 Ace = Xml2.GetTag2(Xml1, "Ace", 0); if (Ace != "") X=X+"Ace." + Ace + "\r\n";
                 Pri = Xml2.GetTag2(Xml1, "Pri", 0); if (Pri != "") X=X+"Pri." + Pri + "\r\n";
                 Web = Xml2.GetTag2(Xml1, "Web", 0); if (Web != "") X=X+"Web." + Web + "\r\n";
                 Ver = Xml2.GetTag2(Xml1, "Ver", 0); if (Ver != "") X=X+"Ver." + Ver + "\r\n";

                 // Starting at -1 makes the first ++lPos read index 0. The loop stops at the first
                 // empty entry, so for example Msg values "a", "", "c" yield only "Msg.a".
                 lPos = -1;
                 do
                 {
                     Msg = Xml2.GetTag2(Xml1, "Msg", ++lPos); if (Msg != "") X=X+"Msg." + Msg + "\r\n";
                 }while (Msg != "");
                 lPos = -1;
                 do
                 {
                     Ms2 = Xml2.GetTag2(Xml1, "Ms2", ++lPos); if (Ms2 != "") X=X+"Ms2." + Ms2 + "\r\n";
                 }while (Ms2 != "");
                 
                 // If saving does not return 1, Ret stays 0 and the final write below replaces
                 // this text with "E9".
                 if (BD1.SaveFileW1(BD1.NameRet(), X) == 1) Ret = 1;
             }
        }
        catch (Exception e)
        {
            CmdRet = "E" + Pos + ": " + e.Message;
            BD1.SaveFileW1(BD1.NameLog(0), CmdRet);
            try
            {
                // A failure whose message starts with the 36-character unresolved-remote-name text
                // is not reported back, since the service could not be reached anyway.
                if (Conio.strnicmp(e.Message, "O nome remoto não pôde ser resolvido", 36) != 0)
                aClient1.AutClient1(Layout, pNum, pVer, Code, CmdRet); //Envia e-mail, Log do usuário
            }
            catch (Exception e2)
            {
                CmdRet = CmdRet + "\r\nE2: " + e2.Message;
            }
        }
        // Runs after the catch block, so it stores the error text, including any appended E2 part.
        if (Ret == 0) BD1.SaveFileW1(BD1.NameRet(), CmdRet);
        return Ret;
    }

    /// <summary>
    /// Returns 1 only when the reply's Ret tag equals "1". A successful run writes no return file.
    /// </summary>
    public int AreaClient() //Synchronizy
    {  //Interpreta a Ws
        int    Ret=0;
        string Layout=null;
        string Code, Corp, Fna1, Fna2;
        string File1;
        string R1 = "";  
        XmlDocument Xml1 = new XmlDocument();
        XmlNode     XmlOuter;
        Elrivik100.AreaClientA cAreaClient;

        try
        {
             if ((Layout = Conio.GetCmdItem1("Layout")) == "") { R1 = "Layout não informado."   ; goto Vai_Embora; }
             if ((Code   = Conio.GetCmdItem1("Code"  )) == "") { R1 = "Código do usuário não informado."; goto Vai_Embora; }
             // Corp is optional, unlike the other four items.
             Corp   = Conio.GetCmdItem1("Corp"); //CNPJ da Empresa
             if ((Fna1   = Conio.GetCmdItem1("Fna1"  )) == "") { R1 = "Arquivo local não informado." ; goto Vai_Embora; }
             if ((Fna2   = Conio.GetCmdItem1("Fna2"  )) == "") { R1 = "Arquivo internet não informado."; goto Vai_Embora; }

             cAreaClient = new Elrivik100.AreaClientA();
             cAreaClient.Timeout = 15000;
             File1 = BD1.ReadFile1(Fna1);
             // The local file's contents are sent in the same call as the target name Fna2.
             XmlOuter = cAreaClient.AreaClient1(Layout, "aClient1", Code, Corp, Fna2, File1);
             File1 = XmlOuter.OuterXml; Xml1.LoadXml(File1);
             // On failure, the reply's first Msg tag becomes the text saved in the return file.
             if (Xml2.GetTag2(Xml1, "Ret", 0) == "1") Ret = 1;
             else R1 = Xml2.GetTag2(Xml1, "Msg", 0);
        }
        catch (Exception e) { R1 = "Erro em Cliente: " + e.Message; }
        Vai_Embora: if (Ret == 0) BD1.SaveFileW1(BD1.NameRet(), R1);
        return Ret;
    }


}
