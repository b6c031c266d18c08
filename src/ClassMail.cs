using System;
using System.Net;

/// <summary>
/// The security protocol of the web service connections, from the "Prot" item.
/// </summary>
public class ClassMail
{
    public void ProtST1(string s) // Ex.: "Tls12" ou "Tls11,Tls12"
    {
        try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)Enum.Parse(typeof(SecurityProtocolType), s, true); }
        catch(Exception) { }
    }

    public string ProtST2()
    {
        return "\nProtocolo: " + ServicePointManager.SecurityProtocol;
    }
}
