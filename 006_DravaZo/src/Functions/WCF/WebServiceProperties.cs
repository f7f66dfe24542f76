/*
 * Serializable description of a web service. Services hold endpoints, endpoints hold operations,
 * and each operation has input and output objects made of header and body message parts.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DravaZo.Functions.WCF
{
    [Serializable()]
    public class WebServiceProperties
    {
        /// <summary>
        /// Collections start empty rather than null, so callers can add to them right away.
        /// </summary>
        public List<WebServiceServices> WebServiceServices { get; set; } = new List<WebServiceServices>();
    }

    [Serializable()]    
    public class WebServiceServices
    {
        public string Name { get; set; }

        public List<WebServiceEndPoint> EndPoint { get; set; } = new List<WebServiceEndPoint>();
    }

    [Serializable()]
    public class WebServiceEndPoint
    {
        public string Name { get; set; }
        public string Address { get; set; }

        public List<WebServiceOperation> Operations { get; set; } = new List<WebServiceOperation>();       
    }

    [Serializable]    
    public class WebServiceOperation : IComparable
    {

        public string Name { get; set; }
        public string Action { get; set; }
        public string RequestSoap { get; set; }
        public string ResponseSoap { get; set; }
        /// <summary>
        /// Input, Output and IsOneWay have internal setters, so only code in this assembly can fill
        /// them.
        /// </summary>
        public WebServiceObject Input { get; internal set; }
        public WebServiceObject Output { get; internal set; }
        public bool IsOneWay { get; internal set; }
        /// <summary>
        /// Orders operations by Name. Comparing with anything other than a WebServiceOperation
        /// throws InvalidCastException, and a null Name throws NullReferenceException.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Name.CompareTo(((WebServiceOperation)obj).Name);
        }

        /// <summary>
        /// Returns the Name so lists of operations display it.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        public bool UseSoap12 { get; set; }

        public bool PassAuthenticationInSoapHeader { get; set; }

        public bool UseCertificateForAuthentication { get; set; }

        public bool AuthenticationCertificate { get; set; }

        /// <summary>
        /// Newtonsoft collects JSON properties that match no member here when deserializing, and
        /// writes them back when serializing. The backing field is excluded from binary
        /// serialization.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionData]
        [field:System.NonSerialized]
        public System.Collections.Generic.IDictionary<string, Newtonsoft.Json.Linq.JToken> UnknownJsonProperties { get; set; }
    }

    [Serializable()]    
    public class WebServiceObject
    {
        public string Name { get; set; }
        public List<WebServiceMessage> Header { get; set; } = new List<WebServiceMessage>();

        public List<WebServiceMessage> Body { get; set; } = new List<WebServiceMessage>();
    }

    [Serializable()]    
    public class WebServiceMessage
    {

        public string Name { get; set; }
        public string Element { get; set; }
        public string Message { get; internal set; }
    }
}
