using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace CBLWinService.cblservice
{
  /// <summary>
  /// SOAP client of the registry web service; Url is set from FI_WSADDRESS.
  /// </summary>
  [WebServiceBinding(Name = "CBLServiceSoap", Namespace = CBLService.Namespace)]
  public class CBLService : SoapHttpClientProtocol
  {
    public const string Namespace = "urn:cblservice";

    [SoapDocumentMethod(Namespace + "/Process", RequestNamespace = Namespace, ResponseNamespace = Namespace,
      Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
    public CBLProcessResult Process(CBLProcessIn processIn)
    {
      object[] lResults = Invoke("Process", new object[] { processIn });
      return (CBLProcessResult)lResults[0];
    }
  }

  [XmlType(Namespace = CBLService.Namespace)]
  public class CBLProcessIn
  {
    public Guid AppID;
    public int ReasonID;
    public string ContractID;
    public Guid RequestTypeID;
    public string UserName;
    public string UserPass;
    /// <summary>
    /// Sent as it is: its root element is InputData.
    /// </summary>
    [XmlAnyElement("InputData", Namespace = "")]
    public XmlNode InputData;
  }

  [XmlType(Namespace = CBLService.Namespace)]
  public class CBLProcessResult
  {
    public int Status;
    public long RequestID;
    public CBLError Err;
    /// <summary>
    /// The ResultData element itself, so that paths below it are read from it.
    /// </summary>
    [XmlAnyElement("ResultData", Namespace = "")]
    public XmlElement ResultData;
  }

  [XmlType(Namespace = CBLService.Namespace)]
  public class CBLError
  {
    public string Message;
  }
}
