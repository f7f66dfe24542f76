/*
 * Posts the workflow message as a SOAP envelope to the configured server and stores the reply as
 * the response message. SendAndReturnResponse does the whole exchange: it optionally injects a
 * WS-Security header through AddUsernameToken, builds an HttpWebRequest with timeout, proxy,
 * credentials and certificate, and picks SOAP 1.1 or 1.2 headers. A WebException has its response
 * body read as the error text, and any other failure is passed to Errored. SetWebClientProxy is
 * public and static, so other senders can use it to apply the same proxy choice.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using DravaZo.Execution;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;

namespace DravaZo.Functions.Senders
{
    /// <summary>
    /// Calls a SOAP web service: posts the message (a SOAP 1.1 or 1.2 envelope) to the server with the
    /// operation's action, and takes the reply envelope (or the fault) as the response.
    /// </summary>
    public class WebServiceSender : Sender
    {
        /// <summary>
        /// Namespaces for the Security, Timestamp and UsernameToken elements and for the plain-text
        /// password type that AddUsernameToken writes.
        /// </summary>
        private const string SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string UtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string PasswordTextType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText";

        public virtual IWebServiceSenderSetting Setting
        {
            get { return (IWebServiceSenderSetting)this.baseSetting; }
        }

        /// <summary>
        /// Nothing is prepared ahead of time; each send builds its own request.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            SendAndReturnResponse(workflowInstance);
        }

        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            // A missing setting fails before the try block, so Errored is not called for it.
            if (this.Setting == null) { throw new NullReferenceException("Send connection setting must be provided,"); }
            try
            {
                // A workflow with no message sends an empty body.
                string envelope = workflowInstance.Message != null ? workflowInstance.Message.Text : string.Empty;
                // The message log records the envelope before any security header is added.
                MessageLogger.Instance.AddMessage(new MessageEvent(envelope, workflowInstance, this.Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

                // Variable placeholders are processed per send, so credentials can come from
                // workflow variables.
                string userName = workflowInstance.ProcessVariables(this.Setting.UserName ?? string.Empty);
                string password = workflowInstance.ProcessVariables(this.Setting.Password ?? string.Empty);
                // Credentials go either into the SOAP header or into HTTP credentials further
                // down, never into both.
                if (this.Setting.Authentication && this.Setting.PassAuthenticationInSoapHeader)
                {
                    envelope = AddUsernameToken(envelope, userName, password);
                }

                // An explicit Action overrides the operation's action; both may be missing, which
                // leaves action null.
                string action = !string.IsNullOrEmpty(this.Setting.Action) ? this.Setting.Action : this.Setting.Operation?.Action;
                Encoding encoding = this.Setting.MessageEncoding;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(workflowInstance.ProcessVariables(this.Setting.Server));
                // A timeout of zero or less falls back to 30 seconds, e.g. 0 gives 30000 ms and 10
                // gives 10000 ms; the same value bounds both the whole request and each stream
                // read or write.
                int timeoutMilliseconds = (this.Setting.TimeoutSeconds > 0 ? this.Setting.TimeoutSeconds : 30) * 1000;
                request.Method = "POST";
                request.Timeout = timeoutMilliseconds;
                request.ReadWriteTimeout = timeoutMilliseconds;
                request.PreAuthenticate = this.Setting.PreAuthenticate;
                SetWebClientProxy(request, this.Setting.UseProxy, this.Setting.ProxyAddress, this.Setting.ProxyUserName, this.Setting.ProxyPassword);
                // Default credentials take precedence, so configured user credentials are ignored
                // when both are enabled.
                if (this.Setting.UseDefaultCredentials)
                {
                    request.UseDefaultCredentials = true;
                }
                else if (this.Setting.Authentication && !this.Setting.PassAuthenticationInSoapHeader)
                {
                    request.Credentials = new NetworkCredential(userName, password);
                }
                if (this.Setting.UseAuthenticationCertificate)
                {
                    // The client certificate is looked up in the certificate store by its
                    // configured thumbprint.
                    request.ClientCertificates.Add(EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(this.Setting.AuthenticationCertificateThumbprint));
                }
                if (this.Setting.UseSoap12)
                {
                    // SOAP 1.2 carries the action as a parameter of the content type and leaves it
                    // out when there is no action.
                    request.ContentType = "application/soap+xml; charset=" + encoding.WebName + (string.IsNullOrEmpty(action) ? "" : "; action=\"" + action + "\"");
                }
                else
                {
                    request.ContentType = "text/xml; charset=" + encoding.WebName;
                    // SOAP 1.1 always sends a quoted SOAPAction header; a null action yields two
                    // quote marks.
                    request.Headers.Add("SOAPAction", "\"" + action + "\"");
                }

                // ContentLength is the byte count after encoding, which can differ from the
                // character count for multi-byte encodings.
                byte[] sentBytes = encoding.GetBytes(envelope);
                request.ContentLength = sentBytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(sentBytes, 0, sentBytes.Length);
                }

                string received;
                using (WebResponse webResponse = request.GetResponse())
                using (StreamReader reader = new StreamReader(webResponse.GetResponseStream() ?? Stream.Null, encoding))
                {
                    received = reader.ReadToEnd();
                }

                // When the service has no meaningful reply, an empty response is logged and stored
                // instead of the received text.
                string response = this.Setting.ResponseNotAvailable ? "" : received;
                Log.Instance.Debug("Sent: " + Environment.NewLine + envelope);
                Log.Instance.Debug("Received: " + Environment.NewLine + response);
                MessageLogger.Instance.AddMessage(new MessageEvent(response, workflowInstance, this.Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, this.Setting.Id, LogItemStatus.Completed));

                // Editor sending behaviour sets the workflow's response; otherwise the response
                // goes on the current activity instance.
                if (this.Setting is IEditorSendingBehaviourSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(response, this.Setting.MessageType, this.Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(response, this.Setting.MessageType, this.Setting.MessageTypeOptions);
                }
            }
            catch (WebException web)
            {
                // A SOAP fault comes back as HTTP 500 with the fault envelope as its body.
                string error = "";
                if (web.Response != null)
                {
                    // The fault body is read with the reader's default encoding, not the
                    // configured message encoding.
                    using (StreamReader reader = new StreamReader(web.Response.GetResponseStream() ?? Stream.Null))
                    {
                        error = reader.ReadToEnd();
                    }
                }
                // With no body to read, the error falls back to the exception message plus any
                // inner exception message.
                if (error == "")
                {
                    error = web.Message;
                    if (web.InnerException != null)
                    {
                        error += ":\r\n" + web.InnerException.Message;
                    }
                }
                Errored(workflowInstance, error, web);
            }
            catch (Exception ex)
            {
                // Other failures, including malformed XML in AddUsernameToken, end here.
                Errored(workflowInstance, ex);
            }
        }

        /// <summary>
        /// Puts a WS-Security UsernameToken (plain-text password) with a timestamp into the envelope's header.
        /// </summary>
        private static string AddUsernameToken(string envelope, string userName, string password)
        {
            // Whitespace is preserved so the envelope keeps its layout apart from the added
            // header.
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(envelope);
            XmlElement root = document.DocumentElement;
            string soapNamespace = root.NamespaceURI;
            // An envelope in the default namespace gets the prefix "s" for the new Header and
            // mustUnderstand attribute.
            string soapPrefix = string.IsNullOrEmpty(root.Prefix) ? "s" : root.Prefix;
            // The Header is matched by local name and the envelope's own namespace, so SOAP 1.1
            // and 1.2 envelopes both work.
            XmlElement header = root.ChildNodes.OfType<XmlElement>().FirstOrDefault(element => element.LocalName == "Header" && element.NamespaceURI == soapNamespace);
            if (header == null)
            {
                header = document.CreateElement(soapPrefix, "Header", soapNamespace);
                // A new Header is prepended so that it comes before the Body.
                root.PrependChild(header);
            }

            XmlElement security = document.CreateElement("o", "Security", SecurityNamespace);
            // mustUnderstand is placed in the envelope's namespace and set to 1.
            XmlAttribute mustUnderstand = document.CreateAttribute(soapPrefix, "mustUnderstand", soapNamespace);
            mustUnderstand.Value = "1";
            security.Attributes.Append(mustUnderstand);

            // The timestamp is valid for five minutes from now and is written to the millisecond
            // with a Z suffix.
            DateTime now = DateTime.UtcNow;
            XmlElement timestamp = document.CreateElement("u", "Timestamp", UtilityNamespace);
            timestamp.Attributes.Append(document.CreateAttribute("u", "Id", UtilityNamespace)).Value = "_0";
            AppendText(document, timestamp, "u", "Created", UtilityNamespace, now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
            AppendText(document, timestamp, "u", "Expires", UtilityNamespace, now.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"));
            security.AppendChild(timestamp);

            XmlElement token = document.CreateElement("o", "UsernameToken", SecurityNamespace);
            // A new GUID gives each token a unique Id on every call.
            token.Attributes.Append(document.CreateAttribute("u", "Id", UtilityNamespace)).Value = "uuid-" + Guid.NewGuid() + "-1";
            AppendText(document, token, "o", "Username", SecurityNamespace, userName);
            AppendText(document, token, "o", "Password", SecurityNamespace, password).SetAttribute("Type", PasswordTextType);
            security.AppendChild(token);

            // Security becomes the first child of the header, ahead of any header entries already
            // present.
            header.PrependChild(security);
            return document.OuterXml;
        }

        /// <summary>
        /// Returns the new element so the caller can add attributes to it, as is done for the
        /// password Type.
        /// </summary>
        private static XmlElement AppendText(XmlDocument document, XmlElement parent, string prefix, string name, string namespaceUri, string text)
        {
            XmlElement element = document.CreateElement(prefix, name, namespaceUri);
            element.InnerText = text;
            parent.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Applies the setting's proxy choice to a request: the system's default proxy, a manual proxy with its own
        /// credentials, or none.
        /// </summary>
        public static void SetWebClientProxy(HttpWebRequest request, ProxySettings useProxy, string proxyAddress, string proxyUserName, string proxyPassword)
        {
            // A value not handled by any case leaves the request's proxy unchanged.
            switch (useProxy)
            {
                case ProxySettings.UseDefaultProxy:
                    request.Proxy = WebRequest.DefaultWebProxy;
                    break;
                case ProxySettings.ManualProxy:
                    // new Uri throws for a null or malformed address, and SendAndReturnResponse
                    // passes that exception to Errored.
                    request.Proxy = new WebProxy(new Uri(proxyAddress))
                    {
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(proxyUserName, proxyPassword),
                        BypassProxyOnLocal = false
                    };
                    break;
                case ProxySettings.None:
                    request.Proxy = null;
                    break;
            }
        }
    }
}
