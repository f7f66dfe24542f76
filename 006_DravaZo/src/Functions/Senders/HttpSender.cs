/*
 * Sends workflow messages to an HTTP endpoint and stores the reply as the response message, with
 * optional Basic or OAuth2 client-credentials authentication. HttpSender uses a WebClient: GET
 * reads the server address, while POST, PUT and DELETE upload the message text in the configured
 * encoding. Binary payloads are carried as base64 text. For OAuth2, HttpSender keeps one cached
 * token per instance from HttpOAuthTokenService, keyed by the resolved OAuth settings. A 401 on
 * the first attempt clears that token and retries once with a fresh one. HttpOAuthTokenService
 * also builds requests and resolves variables for HttpSenderConnectionTester, which probes an
 * endpoint with HEAD and returns a readable result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using DravaZo.Execution;
using DravaZo.MessageLog;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.WCF;

namespace DravaZo.Functions.Senders
{
	/// <summary>
	/// Send data to a remote system using HTTP
	/// </summary>
	public class HttpSender : Sender
	{

        public HttpSender()
        {
		}


        /// <summary>
        /// Casts the inherited base setting on every access; a base setting of another type throws
        /// InvalidCastException.
        /// </summary>
        public virtual IHttpSenderSetting Setting
        {
            get { return  (IHttpSenderSetting)this.baseSetting;  }
        }


       protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            
        }
	

        protected override void FunctionClosed()
		{
            base.FunctionClosed();
		}

		/// <summary>
		/// Delegates to SendAndReturnResponse, so all send errors are reported through Errored
		/// rather than thrown.
		/// </summary>
		protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            SendAndReturnResponse(workflowInstance);
        }

        /// <summary>
        /// The null-setting check sits outside the try block and throws to the caller; every later
        /// failure is caught below and passed to Errored together with the workflow instance.
        /// </summary>
        protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
        {
            if (this.Setting == null) { throw new NullReferenceException("Send connection setting must be provided,"); }
            try
            {
                DravaZo.MessageLog.MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(workflowInstance.Message?.Text, workflowInstance, this.Setting.Id, DravaZo.MessageLog.LogItemStatus.Processing, DravaZo.MessageLog.LogItemDataType.Sent));

                string response = "";
                Log.Instance.Debug("Sent: " + Environment.NewLine + (workflowInstance.Message != null ? workflowInstance.Message.Text : null));

                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                // UTF-8 applies when no encoding name is configured; an unknown name makes
                // Encoding.GetEncoding throw ArgumentException, which reaches the general catch.
                if (!string.IsNullOrEmpty(this.Setting.Encoding))
                {
                    encoding = System.Text.Encoding.GetEncoding(this.Setting.Encoding);
                    if (encoding == null) encoding = System.Text.Encoding.UTF8;
                }
                // TimeoutSeconds is converted to milliseconds, e.g. 30 becomes 30000; the client
                // is disposed when the exchange ends.
                using (System.Net.WebClient webClient = new WebClientSupportingCertificates(this.Setting.TimeoutSeconds * 1000, this.Setting.UseAuthenticationCertificate, this.Setting.AuthenticationCertificateThumbprint, this.Setting.PreAuthenticate))
                {
                    bool useOAuth = this.Setting.AuthenticationMode == HttpAuthenticationModes.OAuth2;
                    string sent = "";
                    byte[] sentBytes = null;
                    // GET sends no body; other methods encode the message text, and a null message
                    // becomes an empty byte array.
                    if (this.Setting.Method != HttpMethods.GET)
                    {
                        sent = workflowInstance.Message != null ? workflowInstance.Message.Text : null;
                        sentBytes = encoding.GetBytes(sent ?? string.Empty);
                    }

                    string received = "";
                    // Two attempts are allowed only under OAuth; the break after a successful
                    // exchange ends the loop, and the second pass is reached only through the
                    // continue after a first-attempt 401.
                    for (int attempt = 0; attempt < (useOAuth ? 2 : 1); attempt++)
                    {
                        try
                        {
                            WebClientSupportingCertificates.SetWebClientProxy(webClient, this.Setting.UseProxy, this.Setting.ProxyAddress, this.Setting.ProxyUserName, this.Setting.ProxyPassword);
                            // Under OAuth, default Windows credentials are turned off so that the
                            // bearer header is the only authentication sent.
                            webClient.UseDefaultCredentials = !useOAuth && this.Setting.UseDefaultCredentials;

                            // Headers are cleared on each attempt so that a retry does not repeat
                            // headers added by the first pass.
                            webClient.Headers.Clear();
                            webClient.Headers.Add("Content-Type", this.Setting.ContentType);
                            if (this.Setting.Headers != null)
                            {
                                // Each configured header value is resolved through
                                // TransformerAction.GetTheValue; headers with blank names are
                                // skipped, and under OAuth a configured Authorization header is
                                // dropped so it cannot conflict with the token header.
                                foreach (Functions.Settings.Senders.DatabaseSettingParameter headerParam in this.Setting.Headers)
                                {
                                    var key = headerParam.Name;
                                    var val = Functions.Settings.TransformerAction.GetTheValue(workflowInstance, headerParam.Value, headerParam.FromSetting, headerParam.FromDirection);
                                    if (!string.IsNullOrWhiteSpace(key)
                                        && (!useOAuth || !key.Equals("Authorization", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        webClient.Headers.Add(key, val);
                                    }
                                }
                            }

                            // Basic credentials apply only when Basic mode and the Authentication
                            // flag are both set; otherwise any credentials are cleared unless
                            // default credentials are in use.
                            if (this.Setting.AuthenticationMode == HttpAuthenticationModes.Basic && this.Setting.Authentication)
                            {
                                webClient.Credentials = new NetworkCredential(this.Setting.UserName, this.Setting.Password);
                            }
                            else if (!webClient.UseDefaultCredentials)
                            {
                                webClient.Credentials = null;
                            }

                            if (useOAuth)
                            {
                                // On the retry pass, forceRefresh bypasses the cache; the header
                                // value becomes the token type, a space and the token, e.g.
                                // "Bearer abc".
                                HttpOAuthAccessToken accessToken = GetOAuthAccessToken(workflowInstance, attempt > 0);
                                webClient.Headers[HttpRequestHeader.Authorization] = accessToken.TokenType + " " + accessToken.AccessToken;
                            }

                            string method = "";
                            switch (this.Setting.Method)
                            {
                                case HttpMethods.POST:
                                    method = "POST";
                                    break;
                                case HttpMethods.GET:
                                    method = "GET";
                                    break;
                                case HttpMethods.PUT:
                                    method = "PUT";
                                    break;
                                case HttpMethods.DELETE:
                                    method = "DELETE";
                                    break;
                            }
                            // GET reads the body as a stream; binary responses are base64-encoded,
                            // while others are decoded with the same encoding used for sending.
                            if (this.Setting.Method == HttpMethods.GET)
                            {
                                using (var stream = webClient.OpenRead(this.Setting.ServerRuntimeValue(workflowInstance)))
                                {
                                    if (this.Setting.MessageType == MessageTypes.Binary)
                                    {
                                        //read binary as data in base64 string format
                                        using (var ms = new MemoryStream())
                                        {
                                            stream.CopyTo(ms);
                                            received = Convert.ToBase64String(ms.ToArray());
                                        }
                                    }
                                    else
                                    {
                                        using (var reader = new StreamReader(stream, encoding))
                                        {
                                            received = reader.ReadToEnd();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // UploadData sends sentBytes with the chosen verb and returns the
                                // raw response body.
                                var responseBytes = webClient.UploadData(this.Setting.ServerRuntimeValue(workflowInstance), method, sentBytes);

                                if (this.Setting.MessageType == MessageTypes.Binary)
                                {
                                    //read binary as data in base64 string format
                                    received = Convert.ToBase64String(responseBytes);
                                }
                                else
                                {
                                    received = encoding.GetString(responseBytes);
                                }
                            }
                            break;
                        }
                        catch (WebException wex)
                        {
                            // Only a 401 on the first OAuth attempt triggers a retry; every other
                            // WebException goes to the outer handler, which reads the error body.
                            if (useOAuth && attempt == 0 && IsUnauthorized(wex))
                            {
                                InvalidateCachedOAuthToken();
                                continue;
                            }
                            throw;
                        }
                    }

                    Log.Instance.Debug("Sent: " + Environment.NewLine + sent);

                    // When the setting says no response is available, the request is still made
                    // but the stored response stays empty.
                    if (!this.Setting.ResponseNotAvailable)
                    {
                        response = received;
                    }
                }
                Log.Instance.Debug("Received: " + Environment.NewLine + response);
                DravaZo.MessageLog.MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(response, workflowInstance, this.Setting.Id, DravaZo.MessageLog.LogItemStatus.Processing, DravaZo.MessageLog.LogItemDataType.Response));
                DravaZo.MessageLog.MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(workflowInstance, this.Setting.Id, DravaZo.MessageLog.LogItemStatus.Completed));

                // Where the response is stored depends on the setting type: editor-style settings
                // set the instance's response message, while others set it on the current activity
                // instance.
                if (this.Setting is Functions.Settings.IEditorSendingBehaviourSetting)
                {
                    workflowInstance.SetReponseMessage(FunctionHelpers.GetFunctionMessage(response, this.Setting.MessageType, this.Setting.MessageTypeOptions));
                }
                else
                {
                    ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(response, this.Setting.MessageType, this.Setting.MessageTypeOptions);
                }
                // CertificateValidator.UrlCertificateMessages is shared across senders; the check
                // is repeated inside the lock so that only one racing sender creates the
                // notification and removes the URL's entry.
                if (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.ContainsKey(this.Setting.ServerRuntimeValue(workflowInstance)))
                {
                    lock (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages)
                    {
                        if (DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.ContainsKey(this.Setting.ServerRuntimeValue(workflowInstance)))
                        {
                            DravaZo.Notifications.NotificationsManager.Instance.CreateNotification("The SSL Certificate at the HTTPS destination '" + this.Setting.ServerRuntimeValue(workflowInstance) + "' has been updated or changed.", workflowInstance.Id, false, "SSLUnpinned");
                            DravaZo.Functions.WCF.CertificateValidator.UrlCertificateMessages.Remove(this.Setting.ServerRuntimeValue(workflowInstance));
                        }
                    }
                }
            }
            catch (WebException web)
            {
                // Prefers the server's error body; when it is empty, falls back to the exception
                // message plus any inner exception message.
                string error = "";
                if (web.Response != null)
                {
                    using (WebResponse errorResponse = web.Response)
                    using (var errorReader = new System.IO.StreamReader(errorResponse.GetResponseStream()))
                    {
                        error = errorReader.ReadToEnd();
                    }
                }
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
                Errored(workflowInstance, ex);
            }
        }
        /// <summary>
        /// Guards the cached token so that lookup, refresh and invalidation from concurrent sends
        /// on this instance do not interleave.
        /// </summary>
        private readonly object oauthTokenSyncRoot = new object();
        private HttpOAuthAccessToken cachedOAuthToken;

        /// <summary>
        /// The lock is held during the token request, so concurrent callers wait for one fetch
        /// instead of each requesting a token.
        /// </summary>
        private HttpOAuthAccessToken GetOAuthAccessToken(WorkflowInstance workflowInstance, bool forceRefresh)
        {
            if (this.Setting.OAuthSettings == null)
            {
                throw new InvalidOperationException("OAuth settings are required when OAuth authentication is enabled.");
            }

            string cacheKey = HttpOAuthTokenService.BuildCacheKey(this.Setting, workflowInstance);
            lock (this.oauthTokenSyncRoot)
            {
                // A cached token is reused only if no refresh is forced, its key matches the
                // current resolved settings and it is not within the expiry skew.
                if (!forceRefresh
                    && this.cachedOAuthToken != null
                    && this.cachedOAuthToken.CacheKey == cacheKey
                    && !this.cachedOAuthToken.IsExpired(this.Setting.OAuthSettings.ExpirySkewSeconds))
                {
                    return this.cachedOAuthToken;
                }

                this.cachedOAuthToken = HttpOAuthTokenService.RequestAccessToken(this.Setting, workflowInstance);
                return this.cachedOAuthToken;
            }
        }

        private void InvalidateCachedOAuthToken()
        {
            lock (this.oauthTokenSyncRoot)
            {
                this.cachedOAuthToken = null;
            }
        }

        /// <summary>
        /// Returns true only for an HTTP 401 response; failures without an HTTP response give
        /// false.
        /// </summary>
        private bool IsUnauthorized(WebException ex)
        {
            HttpWebResponse response = ex?.Response as HttpWebResponse;
            return response != null && response.StatusCode == HttpStatusCode.Unauthorized;
        }
    }

    /// <summary>
    /// Holds a token with its cache key and absolute UTC expiry; the token type defaults to Bearer.
    /// </summary>
    internal sealed class HttpOAuthAccessToken
    {
        public string CacheKey { get; set; }

        public string AccessToken { get; set; }

        public string TokenType { get; set; } = "Bearer";

        public DateTime ExpiresAtUtc { get; set; }

        /// <summary>
        /// A negative skew is treated as zero; e.g. with a 60-second skew, a token expiring at
        /// 10:00:00 counts as expired from 09:59:00.
        /// </summary>
        public bool IsExpired(int expirySkewSeconds)
        {
            int skewSeconds = Math.Max(0, expirySkewSeconds);
            return DateTime.UtcNow >= this.ExpiresAtUtc.AddSeconds(-skewSeconds);
        }
    }

    internal static class HttpOAuthTokenService
    {
        /// <summary>
        /// Only the client-credentials grant is accepted; missing settings, unsupported grants,
        /// blank required values, HTTP failures and invalid JSON all end in exceptions.
        /// </summary>
        public static HttpOAuthAccessToken RequestAccessToken(IHttpSenderSetting setting, WorkflowInstance workflowInstance)
        {
            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
            }

            if (setting.OAuthSettings == null)
            {
                throw new InvalidOperationException("OAuth settings are required when OAuth authentication is enabled.");
            }

            if (setting.OAuthSettings.GrantType != HttpOAuthGrantTypes.ClientCredentials)
            {
                throw new NotSupportedException("Only OAuth client credentials is currently supported.");
            }

            string tokenEndpoint = ResolveRuntimeValue(setting.OAuthSettings.TokenEndpoint, workflowInstance);
            string clientId = ResolveRuntimeValue(setting.OAuthSettings.ClientId, workflowInstance);
            // The configured client secret is a reference resolved through
            // ResolveGlobalVariableValue, not a literal passed through ResolveRuntimeValue.
            string clientSecretReference = setting.OAuthSettings.ClientSecret;
            string clientSecret = ResolveGlobalVariableValue(clientSecretReference, workflowInstance);
            string scope = ResolveRuntimeValue(setting.OAuthSettings.Scope, workflowInstance);
            string resourceOrAudience = ResolveRuntimeValue(setting.OAuthSettings.ResourceOrAudience, workflowInstance);

            if (string.IsNullOrWhiteSpace(tokenEndpoint))
            {
                throw new InvalidOperationException("OAuth Token Endpoint is required.");
            }

            if (string.IsNullOrWhiteSpace(clientId))
            {
                throw new InvalidOperationException("OAuth Client ID is required.");
            }

            // Both the reference and its resolved value must be non-blank, giving separate errors
            // for a missing setting and an empty variable.
            if (string.IsNullOrWhiteSpace(clientSecretReference))
            {
                throw new InvalidOperationException("OAuth Client Secret is required.");
            }

            if (string.IsNullOrWhiteSpace(clientSecret))
            {
                throw new InvalidOperationException("The OAuth client secret reference '" + clientSecretReference + "' resolved to an empty value.");
            }

            HttpWebRequest tokenRequest = CreateHttpWebRequest(setting, tokenEndpoint, "POST");
            tokenRequest.ContentType = "application/x-www-form-urlencoded";
            tokenRequest.Accept = "application/json";

            // grant_type is always sent; scope and the resource parameter are added only when they
            // resolve to non-blank text.
            Dictionary<string, string> formValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["grant_type"] = "client_credentials"
            };

            if (!string.IsNullOrWhiteSpace(scope))
            {
                formValues["scope"] = scope;
            }

            if (!string.IsNullOrWhiteSpace(resourceOrAudience))
            {
                // The form field name depends on ResourceParameterType; any value other than
                // Audience or Resource adds nothing.
                switch (setting.OAuthSettings.ResourceParameterType)
                {
                    case HttpOAuthResourceParameterTypes.Audience:
                        formValues["audience"] = resourceOrAudience;
                        break;
                    case HttpOAuthResourceParameterTypes.Resource:
                        formValues["resource"] = resourceOrAudience;
                        break;
                }
            }

            // The header style sends base64 of "clientId:clientSecret" (e.g. "app:s" becomes
            // "YXBwOnM="); the other style puts both values in the form body.
            if (setting.OAuthSettings.ClientAuthenticationStyle == HttpOAuthClientAuthenticationStyles.BasicAuthenticationHeader)
            {
                string authHeaderBasicCredentials = clientId + ":" + clientSecret;
                string authHeaderEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(authHeaderBasicCredentials));
                tokenRequest.Headers[HttpRequestHeader.Authorization] = "Basic " + authHeaderEncoded;
            }
            else
            {
                formValues["client_id"] = clientId;
                formValues["client_secret"] = clientSecret;
            }

            string formUrlEncodedBody = ToFormUrlEncoded(formValues);
            byte[] formBodyBytes = Encoding.UTF8.GetBytes(formUrlEncodedBody);
            // ContentLength is the UTF-8 byte count of the body and is set before the request
            // stream is written.
            tokenRequest.ContentLength = formBodyBytes.Length;

            using (Stream requestStream = tokenRequest.GetRequestStream())
            {
                requestStream.Write(formBodyBytes, 0, formBodyBytes.Length);
            }

            string responseJson;
            try
            {
                // Error statuses arrive as WebException and are rewrapped so that the token
                // endpoint's response body appears in the message.
                using (WebResponse tokenResponse = tokenRequest.GetResponse())
                using (Stream tokenStream = tokenResponse.GetResponseStream())
                using (StreamReader tokenReader = new StreamReader(tokenStream ?? Stream.Null))
                {
                    responseJson = tokenReader.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                throw CreateRichWebException("OAuth token acquisition failed", wex);
            }

            Newtonsoft.Json.Linq.JObject root;
            try
            {
               root = Newtonsoft.Json.Linq.JObject.Parse(responseJson);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The OAuth token endpoint did not return valid JSON.", ex);
            }

            // A missing or blank access_token fails the request; a missing token_type falls back
            // to Bearer.
            string accessToken = root.Value<string>("access_token");
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("The OAuth token response did not include an access_token.");
            }

            string tokenType = root.Value<string>("token_type");
            if (string.IsNullOrWhiteSpace(tokenType))
            {
                tokenType = "Bearer";
            }

            // A missing, zero or negative expires_in is treated as 3600 seconds.
            int expiresInSeconds = root.Value<int?>("expires_in") ?? 3600;
            if (expiresInSeconds <= 0)
            {
                expiresInSeconds = 3600;
            }

            HttpOAuthAccessToken token = new HttpOAuthAccessToken
            {
                AccessToken = accessToken,
                TokenType = tokenType,
                ExpiresAtUtc = DateTime.UtcNow.AddSeconds(expiresInSeconds),
                CacheKey = BuildCacheKey(setting, workflowInstance)
            };

            return token;
        }

        /// <summary>
        /// Joins the resolved endpoint, client ID, scope and resource, plus the secret reference
        /// (not its value), the enum settings, the certificate thumbprint when a certificate is
        /// used, and the proxy settings, with "|" between them. Changing any of these forces a new
        /// token. Null settings give an empty key.
        /// </summary>
        public static string BuildCacheKey(IHttpSenderSetting setting, WorkflowInstance workflowInstance)
        {
            if (setting == null || setting.OAuthSettings == null)
            {
                return string.Empty;
            }

            string tokenEndpoint = ResolveRuntimeValue(setting.OAuthSettings.TokenEndpoint, workflowInstance) ?? string.Empty;
            string clientId = ResolveRuntimeValue(setting.OAuthSettings.ClientId, workflowInstance) ?? string.Empty;
            string scope = ResolveRuntimeValue(setting.OAuthSettings.Scope, workflowInstance) ?? string.Empty;
            string resourceOrAudience = ResolveRuntimeValue(setting.OAuthSettings.ResourceOrAudience, workflowInstance) ?? string.Empty;
            string clientSecretReference = setting.OAuthSettings.ClientSecret ?? string.Empty;

            return string.Join(
                "|",
                tokenEndpoint,
                clientId,
                scope,
                resourceOrAudience,
                clientSecretReference,
                setting.OAuthSettings.GrantType.ToString(),
                setting.OAuthSettings.ClientAuthenticationStyle.ToString(),
                setting.OAuthSettings.ResourceParameterType.ToString(),
                setting.UseAuthenticationCertificate ? setting.AuthenticationCertificateThumbprint ?? string.Empty : string.Empty,
                setting.UseProxy.ToString(),
                setting.ProxyAddress ?? string.Empty);
        }

        /// <summary>
        /// The timeout has a floor of one second: TimeoutSeconds 0 gives 1000 ms, and 20 gives
        /// 20000 ms; the same value is used for the read/write timeout.
        /// </summary>
        public static HttpWebRequest CreateHttpWebRequest(IHttpSenderSetting setting, string address, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            int timeoutMilliseconds = Math.Max(1000, setting.TimeoutSeconds * 1000);
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            request.Method = method;
            // Redirects are not followed, and default credentials are off unless a caller changes
            // them afterwards.
            request.AllowAutoRedirect = false;
            request.PreAuthenticate = setting.PreAuthenticate;
            request.UseDefaultCredentials = false;

            WebServiceSender.SetWebClientProxy(request, setting.UseProxy, setting.ProxyAddress, setting.ProxyUserName, setting.ProxyPassword);
            // When the default proxy is used, the proxy authenticates with the process's default
            // credentials.
            if (setting.UseProxy == ProxySettings.UseDefaultProxy && request.Proxy != null)
            {
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }

            // The client certificate is looked up in the certificate store by thumbprint and
            // attached to the request.
            if (setting.UseAuthenticationCertificate)
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(setting.AuthenticationCertificateThumbprint);
                request.ClientCertificates.Add(cert);
            }

            return request;
        }

        /// <summary>
        /// Null or empty input is returned unchanged; with a workflow instance, the instance's
        /// variable processing is used; without one, global-variable placeholders are replaced, and
        /// any failure returns the raw text.
        /// </summary>
        public static string ResolveRuntimeValue(string value, WorkflowInstance workflowInstance)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (workflowInstance != null)
            {
                return workflowInstance.ProcessVariables(value);
            }

            try
            {
                DravaZo.GlobalVariables.GlobalVariables.Instance.Host();
            }
            catch
            {
                // Ignore host setup failures and fall back to raw value replacement below.
            }

            try
            {
                return DravaZo.GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(value);
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Blank input gives an empty string. Text containing "${" and "}" is first resolved as
        /// placeholders and returned if that changed it. Otherwise the trimmed text is used as a
        /// variable name: a non-blank workflow variable wins, then the global variable value.
        /// Failure to look up the global variable becomes an InvalidOperationException naming the
        /// reference.
        /// </summary>
        public static string ResolveGlobalVariableValue(string globalVariableReference, WorkflowInstance workflowInstance)
        {
            if (string.IsNullOrWhiteSpace(globalVariableReference))
            {
                return string.Empty;
            }

            string resolvedRuntimeValue;
            if (globalVariableReference.IndexOf("${", StringComparison.Ordinal) >= 0 && globalVariableReference.IndexOf("}", StringComparison.Ordinal) >= 0)
            {
                resolvedRuntimeValue = ResolveRuntimeValue(globalVariableReference, workflowInstance);
                if (!string.Equals(resolvedRuntimeValue, globalVariableReference, StringComparison.Ordinal))
                {
                    return resolvedRuntimeValue;
                }
            }

            string reference = globalVariableReference.Trim();

            if (workflowInstance != null)
            {
                string runtimeValue = workflowInstance.GetVariable(reference);
                if (!string.IsNullOrWhiteSpace(runtimeValue))
                {
                    return runtimeValue;
                }
            }

            try
            {
                DravaZo.GlobalVariables.GlobalVariables.Instance.Host();
            }
            catch
            {
                // Ignore host setup failures and try direct lookup anyway.
            }

            try
            {
                return DravaZo.GlobalVariables.GlobalVariables.Instance.GetValue(reference);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("The OAuth client secret reference '" + reference + "' could not be resolved.", ex);
            }
        }

        /// <summary>
        /// Escapes each key and value with Uri.EscapeDataString and joins the pairs with "&amp;",
        /// e.g. scope "a b" becomes "scope=a%20b"; a null value becomes an empty value.
        /// </summary>
        private static string ToFormUrlEncoded(Dictionary<string, string> values)
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in values)
            {
                if (builder.Length > 0)
                {
                    builder.Append('&');
                }

                builder.Append(Uri.EscapeDataString(pair.Key));
                builder.Append('=');
                builder.Append(Uri.EscapeDataString(pair.Value ?? string.Empty));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns an InvalidOperationException whose message adds the response body, when present,
        /// after the prefix and exception message; the WebException is kept as the inner exception.
        /// </summary>
        private static Exception CreateRichWebException(string prefix, WebException ex)
        {
            string responseBody = string.Empty;
            if (ex.Response != null)
            {
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream ?? Stream.Null))
                {
                    responseBody = reader.ReadToEnd();
                }
            }

            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return new InvalidOperationException(prefix + ": " + ex.Message, ex);
            }

            return new InvalidOperationException(prefix + ": " + ex.Message + "\r\n" + responseBody, ex);
        }
    }

    public static class HttpSenderConnectionTester
    {
        /// <summary>
        /// Executes a lightweight exploratory request against an HTTP sender endpoint without sending workflow messages.
        /// </summary>
        /// <param name="setting">Persisted sender setting shape, typically from the Setting Editor, containing HTTP
        /// connectivity and authentication settings. OAuth2 values are resolved before tokenization and endpoint calls.</param>
        /// <returns>Human-readable test result, including OAuth token/probe outcome details for troubleshooting.</returns>
        /// <remarks>
        /// OAuth2 behavior:
        /// - OAuth token endpoint, client ID, secret, scope, and resource are resolved first.
        /// - Token request mode is controlled by GRANT, client auth style, and resource parameter settings.
        /// - After token acquisition, the probe request includes the Authorization header.
        /// - 405 on HEAD after successful token acquisition is treated as token success plus non-supporting probe endpoint.
        /// </remarks>
        public static string TestConnection(DravaZo.Functions.Settings.Senders.IHttpSenderSetting setting)
        {
            // Failures are returned as text rather than thrown, so a caller always gets a message
            // to show.
            if (setting == null)
            {
                return "HTTP sender setting was not supplied.";
            }
            // Resolved with no workflow instance, so only global-variable placeholders can apply.
            string address = HttpOAuthTokenService.ResolveRuntimeValue(setting.Server, null);
            if (string.IsNullOrWhiteSpace(address))
            {
                return "HTTP address is required.";
            }

            bool tokenAcquired = false;
            string tokenSuccessMessage = string.Empty;
            HttpOAuthAccessToken accessToken = null;

            try
            {
                // The token is requested before the probe, so a token failure is reported through
                // the general catch without any endpoint call.
                if (setting.AuthenticationMode == HttpAuthenticationModes.OAuth2)
                {
                    accessToken = HttpOAuthTokenService.RequestAccessToken(setting, null);
                    tokenAcquired = true;
                    tokenSuccessMessage = $"OAuth token acquired successfully. Expires at {accessToken.ExpiresAtUtc:u}.";
                }

                // HEAD is used so that the probe transfers no body.
                HttpWebRequest request = HttpOAuthTokenService.CreateHttpWebRequest(setting, address, "HEAD");

                // The Basic branch also applies the default-credentials setting; the OAuth branch
                // adds the token header only when a token was obtained.
                if (setting.AuthenticationMode == HttpAuthenticationModes.Basic && setting.Authentication)
                {
                    request.UseDefaultCredentials = setting.UseDefaultCredentials;
                    request.Credentials = new NetworkCredential(setting.UserName, setting.Password);
                }
                else if (setting.AuthenticationMode == HttpAuthenticationModes.OAuth2 && accessToken != null)
                {
                    request.Headers[HttpRequestHeader.Authorization] = accessToken.TokenType + " " + accessToken.AccessToken;
                }

                using (WebResponse response = request.GetResponse())
                {
                    HttpWebResponse httpResponse = response as HttpWebResponse;
                    if (httpResponse != null)
                    {
                        // The token success message, when present, comes before the endpoint's
                        // status code and description, e.g. "... Endpoint responded with 200 OK."
                        return (tokenAcquired ? tokenSuccessMessage + " " : string.Empty) + string.Format("Endpoint responded with {0} {1}.", (int)httpResponse.StatusCode, httpResponse.StatusDescription);
                    }
                }

                return tokenAcquired
                    ? tokenSuccessMessage + " Endpoint responded successfully."
                    : address + " returned successfully.";
            }
            catch (WebException wex)
            {
                HttpWebResponse failedResponse = wex.Response as HttpWebResponse;
                // A 405 is treated as partial success only after a token was obtained; without a
                // token it is reported like any other failure.
                if (failedResponse != null
                    && failedResponse.StatusCode == HttpStatusCode.MethodNotAllowed
                    && tokenAcquired)
                {
                    return tokenSuccessMessage + " Endpoint rejected HEAD with 405 Method Not Allowed. Authentication succeeded, but this API does not support HEAD requests for testing.";
                }

                string message = wex.Message;
                // The response body, when non-blank, is added to the message to help with
                // diagnosis.
                if (wex.Response != null)
                {
                    using (Stream stream = wex.Response.GetResponseStream())
                    using (StreamReader reader = new StreamReader(stream ?? Stream.Null))
                    {
                        string body = reader.ReadToEnd();
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            message = message + "\r\n" + body;
                        }
                    }
                }

                // When the token step succeeded, the result says so and reports only the endpoint
                // step as failed.
                if (tokenAcquired)
                {
                    return tokenSuccessMessage + " Endpoint test failed: " + message;
                }

                return "Failed to connect to " + address + "\r\n" + message;
            }
            catch (Exception ex)
            {
                if (tokenAcquired)
                {
                    return tokenSuccessMessage + " Endpoint test failed: " + ex.Message;
                }

                return ex.Message;
            }
        }
    }
}
