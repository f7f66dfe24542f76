/*
 * WCF service contract with one operation that takes and returns a message string; the attribute
 * fixes the contract namespace.
 */
using System.ServiceModel;

namespace DravaZo.Functions.Receivers;

[ServiceContract( Namespace = "http://DravaZo/WebServiceReceiver" )]
public interface IWebServiceReceiverService
{
    [OperationContract]
    string SendMessage(string message);
}
