// Web references: SOAP 1.2 document/literal clients of the tax services and of the vendor's
// services, XmlNode in and out.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// Every client below sends SOAP 1.2. Callers set Url and the client certificate, except for the
/// vendor classes, whose constructors fix Url.
/// </summary>
public class SoapClient12 : SoapHttpClientProtocol
{
    public SoapClient12() { SoapVersion = SoapProtocolVersion.Soap12; }

    /// <summary>
    /// Invoke finds the derived class's method with this exact name and builds the envelope from
    /// that method's attributes, so the string must match the C# method name. Element 0 of its
    /// result is the return value.
    /// </summary>
    public XmlNode Call(string method, params object[] args) { return (XmlNode)Invoke(method, args)[0]; }
}

namespace NFe1SP400P
{
    [WebServiceBinding(Name = "NFeAutorizacao4Soap12", Namespace = N)]
    public class NFeAutorizacao4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeAutorizacao4";
        /// <summary>
        /// With Bare style the nfeDadosMsg element itself is the body's child in namespace N, and
        /// the reply is read from nfeResultMsg. Stubs.Soap depends on that name to choose its reply
        /// wrapper.
        /// </summary>
        [SoapDocumentMethod(N + "/nfeAutorizacaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeAutorizacaoLote([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeAutorizacaoLote", nfeDadosMsg); }
    }
}

namespace NFe2SP400P
{
    [WebServiceBinding(Name = "NFeRetAutorizacao4Soap12", Namespace = N)]
    public class NFeRetAutorizacao4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRetAutorizacao4";
        [SoapDocumentMethod(N + "/nfeRetAutorizacaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeRetAutorizacaoLote([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeRetAutorizacaoLote", nfeDadosMsg); }
    }
}

namespace NFe3SP400P
{
    [WebServiceBinding(Name = "NFeConsultaProtocolo4Soap12", Namespace = N)]
    public class NFeConsultaProtocolo4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeConsultaProtocolo4";
        [SoapDocumentMethod(N + "/nfeConsultaNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeConsultaNF([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeConsultaNF", nfeDadosMsg); }
    }
}

namespace NFe4SP400P
{
    [WebServiceBinding(Name = "NFeRecepcaoEvento4Soap12", Namespace = N)]
    public class NFeRecepcaoEvento4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        [SoapDocumentMethod(N + "/nfeRecepcaoEvento", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeRecepcaoEvento([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeRecepcaoEvento", nfeDadosMsg); }
    }
}

namespace NFe4AN400P
{
    /// <summary>
    /// This has the same binding name and namespace as the NFe4SP400P client but calls the
    /// nfeRecepcaoEventoNF action. The separate C# namespaces let both classes exist.
    /// </summary>
    [WebServiceBinding(Name = "NFeRecepcaoEvento4Soap12", Namespace = N)]
    public class NFeRecepcaoEvento4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        [SoapDocumentMethod(N + "/nfeRecepcaoEventoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeRecepcaoEventoNF([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeRecepcaoEventoNF", nfeDadosMsg); }
    }
}

namespace NFe5SP400P
{
    [WebServiceBinding(Name = "NFeInutilizacao4Soap12", Namespace = N)]
    public class NFeInutilizacao4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeInutilizacao4";
        [SoapDocumentMethod(N + "/nfeInutilizacaoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeInutilizacaoNF([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeInutilizacaoNF", nfeDadosMsg); }
    }
}

namespace NFe6SP400P
{
    [WebServiceBinding(Name = "NFeStatusServico4Soap12", Namespace = N)]
    public class NFeStatusServico4 : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4";
        [SoapDocumentMethod(N + "/nfeStatusServicoNF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = N)]
        public XmlNode nfeStatusServicoNF([XmlElement(Namespace = N)] XmlNode nfeDadosMsg) { return Call("nfeStatusServicoNF", nfeDadosMsg); }
    }
}

namespace NFe8AN100P
{
    [WebServiceBinding(Name = "NFeDistribuicaoDFeSoap12", Namespace = N)]
    public class NFeDistribuicaoDFe : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
        /// <summary>
        /// With Wrapped style the request becomes an nfeDistDFeInteresse element in N containing
        /// nfeDadosMsg, and the reply is read from a Response element holding
        /// nfeDistDFeInteresseResult. Stubs.Soap builds that shape when the body's child is named
        /// after the action.
        /// </summary>
        [SoapDocumentMethod(N + "/nfeDistDFeInteresse", RequestNamespace = N, ResponseNamespace = N, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode nfeDistDFeInteresse(XmlNode nfeDadosMsg) { return Call("nfeDistDFeInteresse", nfeDadosMsg); }
    }
}

/// <summary>Header of the MDF-e services (one class in each service's namespace, as the web references make them).</summary>
public class mdfeCabecMsgBase : SoapHeader
{
    /// <summary>
    /// These become child elements of the header element that each service's subclass names.
    /// </summary>
    public string cUF;
    public string versaoDados;
}

namespace MDFe1SVRS300P
{
    [WebServiceBinding(Name = "MDFeRecepcaoSincSoap12", Namespace = N)]
    public class MDFeRecepcaoSinc : SoapClient12
    {
        const string N = "http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcaoSinc";
        /// <summary>
        /// The message goes as a string, not as an XmlNode. Stubs.Soap reads this text as gzip and
        /// base64 when it finds no fiscal element inside it.
        /// </summary>
        [SoapDocumentMethod(N + "/mdfeRecepcao", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("mdfeRecepcaoResult", Namespace = N)]
        public XmlNode mdfeRecepcao([XmlElement(Namespace = N)] string mdfeDadosMsg) { return Call("mdfeRecepcao", mdfeDadosMsg); }
    }
}

namespace MDFe3SVRS300P
{
    /// <summary>
    /// Each service has its own empty subclass so that XmlRoot gives the header element that
    /// service's namespace, while the base class holds the fields.
    /// </summary>
    [XmlRoot(Namespace = MDFeConsulta.N)]
    public class mdfeCabecMsg : mdfeCabecMsgBase { }

    [WebServiceBinding(Name = "MDFeConsultaSoap12", Namespace = N)]
    public class MDFeConsulta : SoapClient12
    {
        public const string N = "http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeConsulta";
        /// <summary>
        /// The caller fills this field, with cUF and versaoDados, before calling. The SoapHeader
        /// attribute below names it as the header source.
        /// </summary>
        public mdfeCabecMsg mdfeCabecMsgValue;
        /// <summary>
        /// The result element is read as mdfeConsultaMDFResult. Stubs.Soap wraps its reply in the
        /// action name plus "Result" when the body's child is not named after the action.
        /// </summary>
        [SoapHeader("mdfeCabecMsgValue")]
        [SoapDocumentMethod(N + "/mdfeConsultaMDF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("mdfeConsultaMDFResult", Namespace = N)]
        public XmlNode mdfeConsultaMDF([XmlElement(Namespace = N)] XmlNode mdfeDadosMsg) { return Call("mdfeConsultaMDF", mdfeDadosMsg); }
    }
}

namespace MDFe4SVRS300P
{
    [XmlRoot(Namespace = MDFeRecepcaoEvento.N)]
    public class mdfeCabecMsg : mdfeCabecMsgBase { }

    [WebServiceBinding(Name = "MDFeRecepcaoEventoSoap12", Namespace = N)]
    public class MDFeRecepcaoEvento : SoapClient12
    {
        public const string N = "http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeRecepcaoEvento";
        public mdfeCabecMsg mdfeCabecMsgValue;
        /// <summary>
        /// Like the consultation, this sends the header from its own field and reads
        /// mdfeRecepcaoEventoResult.
        /// </summary>
        [SoapHeader("mdfeCabecMsgValue")]
        [SoapDocumentMethod(N + "/mdfeRecepcaoEvento", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("mdfeRecepcaoEventoResult", Namespace = N)]
        public XmlNode mdfeRecepcaoEvento([XmlElement(Namespace = N)] XmlNode mdfeDadosMsg) { return Call("mdfeRecepcaoEvento", mdfeDadosMsg); }
    }
}

namespace MDFe6SVRS300P
{
    [XmlRoot(Namespace = MDFeStatusServico.N)]
    public class mdfeCabecMsg : mdfeCabecMsgBase { }

    [WebServiceBinding(Name = "MDFeStatusServicoSoap12", Namespace = N)]
    public class MDFeStatusServico : SoapClient12
    {
        public const string N = "http://www.portalfiscal.inf.br/mdfe/wsdl/MDFeStatusServico";
        public mdfeCabecMsg mdfeCabecMsgValue;
        /// <summary>
        /// Like the consultation, this sends the header from its own field and reads
        /// mdfeStatusServicoMDFResult.
        /// </summary>
        [SoapHeader("mdfeCabecMsgValue")]
        [SoapDocumentMethod(N + "/mdfeStatusServicoMDF", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("mdfeStatusServicoMDFResult", Namespace = N)]
        public XmlNode mdfeStatusServicoMDF([XmlElement(Namespace = N)] XmlNode mdfeDadosMsg) { return Call("mdfeStatusServicoMDF", mdfeDadosMsg); }
    }
}

namespace Elrivik100
{
    [WebServiceBinding(Name = "AutClientASoap12", Namespace = N)]
    public class AutClientA : SoapClient12
    {
        /// <summary>
        /// The vendor namespace is public so that AreaClientA can reuse it for its binding and
        /// action.
        /// </summary>
        public const string N = "http://www.vendor-service.example/cliente";
        public AutClientA() { Url = "http://www.vendor-service.example/cliente/server1.php"; }
        /// <summary>
        /// In Wrapped style each string becomes a child element named after its parameter, in this
        /// order. Stubs.Soap reads the Code element from it.
        /// </summary>
        [SoapDocumentMethod(N + "/AutClient1", RequestNamespace = N, ResponseNamespace = N, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode AutClient1(string Layout, string pNum, string pVer, string Code, string Obs1) { return Call("AutClient1", Layout, pNum, pVer, Code, Obs1); }
    }

    [WebServiceBinding(Name = "AreaClientASoap12", Namespace = AutClientA.N)]
    public class AreaClientA : SoapClient12
    {
        public AreaClientA() { Url = "http://www.vendor-service.example/cliente/server1.php"; }
        /// <summary>
        /// Stubs.Area writes File under the Corp folder with the name in Fna2.
        /// </summary>
        [SoapDocumentMethod(AutClientA.N + "/AreaClient1", RequestNamespace = AutClientA.N, ResponseNamespace = AutClientA.N, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode AreaClient1(string Layout, string aClient, string Code, string Corp, string Fna2, string File) { return Call("AreaClient1", Layout, aClient, Code, Corp, Fna2, File); }
    }
}
