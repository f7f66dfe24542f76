using DravaZo.Functions.Settings.Senders;
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a receiver that hosts an endpoint. 
    /// </summary>
    public interface IHttpReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        /// <summary>
        /// Gets the full URL for this endpoint.
        /// </summary>
        /// <returns></returns>
        string GetURL();

        /// <summary>
        /// Gets the full URL for this endpoint from to allow for proxied servername.
        /// </summary>
        /// <param name="usePlusInsteadOfServerName">Whether to allow a 'proxied' servername</param>
        /// <returns></returns>
        string GetURL(bool usePlusInsteadOfServerName);

        /// <summary>
        /// For Defining Query String Parameters we expect. And the variables to extract them to.
        /// </summary>
        Dictionary<string, IVariableCreator> QueryStringParameters
        {
            get;
            set;
        }

        /// <summary>
        /// For Defining the sections of the URL to listen for. What do they map to in the Message function. and what variables to extract them to
        /// </summary>
        List<IVariableCreator> UrlSections
        {
            get;
            set;
        }

        /// <summary>
        /// Are we usign SSL on this endpoint
        /// </summary>
        bool UseSsl
        {
            get;
            set;
        }

        /// <summary>
        /// Should the certificate be loaded from a file
        /// </summary>
        bool CertificateFromFile
        {
            get;
            set;
        }

        /// <summary>
        /// The path to the certificate if not loaded from terminal server store
        /// </summary>
        string CertificatePath
        {
            get;
            set;
        }

        /// <summary>
        /// The password for the certificate if not loaded from terminal server store
        /// </summary>
        string CertificatePassword
        {
            get;
            set;
        }

        /// <summary>
        /// The store location to look for the certificate
        /// </summary>
        StoreLocation CertificateStoreLocation
        {
            get;
            set;
        }

        /// <summary>
        /// The store name to look for the certificate
        /// </summary>
        StoreName CertificateStoreName
        {
            get;
            set;
        }

        /// <summary>
        /// The X509 find type to search by (thumbprint, subject name, etc)
        /// </summary>
        X509FindType CertificateX509FindType
        {
            get;
            set;
        }

        /// <summary>
        /// The thumbprint of the certificate if not loaded from file
        /// </summary>
        string CertificateThumbPrint
        {
            get;
            set;
        }

        /// <summary>
        /// The port for the service endpoint to listen to
        /// </summary>
        int Port
        {
            get;
            set;
        }

        /// <summary>
        /// The service name for the endpoint to listen to
        /// </summary>
        string ServiceName
        {
            get;
            set;
        }

        /// <summary>
        /// Whether authentication is necessary
        /// </summary>
        bool Authentication
        {
            get;
            set;
        }

        /// <summary>
        /// The username for authentication
        /// </summary>
        string AuthenticationUserName
        {
            get;
            set;
        }

        /// <summary>
        /// The password for authentication
        /// </summary>
        string AuthenticationPassword
        {
            get;
            set;
        }

        /// <summary>
        /// Whehter we should extract the list of parameters as defined by the  QueryStringParameters collection
        /// </summary>
        bool ExtractParameters
        {
            get;
            set;
        }

        /// <summary>
        /// Whether we should extract the list of url sections as defined by the UrlSections collection
        /// </summary>
        bool ExtractUrlSections
        {
            get;
            set;
        }

        /// <summary>
        /// Whether we should use the default SSL certificate provided by the IntegrationHost
        /// </summary>
        bool UseDefaultSSLCertificate
        {
            get;
            set;
        }

        /// <summary>
        /// The thumbprint of the client certificate the endpoint should expect.
        /// </summary>
        string ClientCertificateThumbPrint { get; set; }

        /// <summary>
        /// If true the client certificate is required. The connection will be rejected if none is passed.
        /// </summary>
        bool RequireClientCertificate { get; set; }

        /// <summary>
        /// Whether to override the serviceAddress URL and use that defined in the host config for this specific function
        /// </summary>
        bool UseIntegrationHostServiceAddress { get; set; }
    }
}
