/*
 * Finds a certificate that has a private key in the current user's personal store, hands a PIN to
 * a hardware key, signs chosen XML elements with XML-DSig, and describes the certificate's
 * validity for messages. SignFileXml calls SetPassCert itself, so a caller selects with SelCert1
 * and passes the certificate and PIN straight to the signing call. Failures are shown in a stop
 * message box and reported as 0 or null rather than thrown.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

/// <summary>
/// Certificates of the user's personal store: choice, PIN, XML signature and validity text.
/// </summary>
public class ClassCertDig
{
    ClassBD1 BD1 = new ClassBD1();
    ClassXml Xml2 = new ClassXml();

    /// <summary>
    /// Returns the first match in store order. An empty name or serial matches any certificate. The
    /// serial has its spaces removed and is compared case-insensitively, so "0a 1b" matches "0A1B".
    /// With msg 1, a miss also shows a message box before null is returned.
    /// </summary>
    public X509Certificate2 SelCert1(string name, string serial, int msg)
    {
        X509Store st = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        st.Open(OpenFlags.ReadOnly);
        foreach(X509Certificate2 c in st.Certificates)
        {
            if(c.HasPrivateKey && (name == "" || c.Subject.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
               && (serial == "" || string.Equals(c.SerialNumber, serial.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)))
            {
                st.Close();
                return c;
            }
        }
        st.Close();
        if(msg == 1)
            BD1.MsgBoxStop1("Certificado não encontrado.\nNome: " + name + "\nSérie: " + serial, "Certificado");
        return null;
    }

    /// <summary>Hands the PIN to a key kept on a token or smart card; a software key needs nothing.</summary>
    public void SetPassCert(X509Certificate2 cert, string pin)
    {
        try
        {
            // A key that is not an RSACryptoServiceProvider gives null here and is left as it is.
            RSACryptoServiceProvider rsa = cert.PrivateKey as RSACryptoServiceProvider;
            if(pin == "" || rsa == null || !rsa.CspKeyContainerInfo.HardwareDevice) return;
            SecureString ss = new SecureString();
            foreach(char c in pin) ss.AppendChar(c);
            // Builds a provider on the same container with the PIN as its key password and puts it
            // in place of the certificate's key, which SignFileXml then uses as SigningKey. Any
            // failure is swallowed.
            CspParameters csp = new CspParameters(rsa.CspKeyContainerInfo.ProviderType, rsa.CspKeyContainerInfo.ProviderName,
                rsa.CspKeyContainerInfo.KeyContainerName, null, ss);
            cert.PrivateKey = new RSACryptoServiceProvider(csp);
        }
        catch(Exception) { }
    }

    /// <summary>
    /// Signs, in each tagSig element (up to maxSig of them), its tagRef child by the attribute
    /// attId (enveloped, C14N, RSA-SHA1) and appends the Signature after it. 1 when fileOut is written.
    /// </summary>
    public int SignFileXml(DialogBox1 DiaL, string fileIn, string fileOut, X509Certificate2 cert, string pin,
        int algSha1, int keepWhite, string tagSig, int idxSig, string tagInfo, int idxInfo, string tagRef,
        string attId, int idxRef, int maxSig)
    {
        // step names the current phase for the error message and is updated before each stage that
        // can throw.
        string step = "carregar " + fileIn;
        int i;
        XmlDocument doc = new XmlDocument();
        try
        {
            doc.PreserveWhitespace = (keepWhite == 1);
            doc.Load(fileIn);
            SetPassCert(cert, pin);
            // Runs from idxSig until an index has no tagSig element or maxSig elements are done.
            // Example: idxSig 0, maxSig 10 and three elements sign 0, 1 and 2 and stop with i at
            // 3.
            for(i = idxSig; i < idxSig + maxSig && Xml2.GetTag0(doc, tagSig, i) != null; i++)
            {
                XmlElement ve = Xml2.GetTag0(doc, tagSig, i);
                // An index past the matches gives null, which the next check turns into an error.
                XmlElement mo = (XmlElement)ve.GetElementsByTagName(tagRef, "*")[idxRef];
                step = "assinar " + tagRef + " " + (i + 1);
                if(mo == null || mo.GetAttribute(attId) == "") throw new Exception("Tag " + tagRef + " (" + attId + ") não encontrada.");
                SignedXml sx = new SignedXml(doc);
                sx.SigningKey = cert.PrivateKey;
                sx.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference r = new Reference("#" + mo.GetAttribute(attId));
                r.DigestMethod = SignedXml.XmlDsigSHA1Url;
                r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                r.AddTransform(new XmlDsigC14NTransform());
                sx.AddReference(r);
                sx.KeyInfo = new KeyInfo();
                // The certificate travels in KeyInfo, so a verifier can check the signature
                // without being given the key.
                sx.KeyInfo.AddClause(new KeyInfoX509Data(cert));
                sx.ComputeSignature();
                // The Signature becomes a sibling placed right after the signed element inside ve,
                // and each later signature is computed on the document that already holds the
                // earlier ones.
                ve.InsertAfter(doc.ImportNode(sx.GetXml(), true), mo);
            }
            // i still equal to idxSig means no tagSig element was found.
            if(i == idxSig) throw new Exception("Tag " + tagSig + " não encontrada.");
            step = "gravar " + fileOut;
            doc.PreserveWhitespace = true; // Grava sem indentar o que foi assinado
            doc.Save(fileOut);
            return 1;
        }
        catch(Exception e)
        {
            BD1.MsgBoxStop1("Erro ao " + step + ".\n" + e.Message, "Assinatura");
            return 0;
        }
    }

    /// <summary>
    /// The text begins with a line break so it can be appended to a message. NotAfter is compared
    /// with local time.
    /// </summary>
    public string ValCert(X509Certificate2 cert, int fmt)
    {
        if(cert == null) return "";
        return (cert.NotAfter < DateTime.Now ? "\nCertificado vencido em " : "\nCertificado válido até ") + cert.NotAfter.ToString("dd/MM/yyyy HH:mm") + ".";
    }
}
