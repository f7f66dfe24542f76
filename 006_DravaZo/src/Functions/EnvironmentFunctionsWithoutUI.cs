/*
 * Implements the environment contract for hosts without a UI. Data paths come from the operating
 * system's special folders and can be reassigned. Callbacks run inline, the host is never reported
 * as WPF, and certificates are looked up by thumbprint in the X509 "My" store. It also serves a
 * fixed status page for the server root.
 */
using DravaZo.Workflow;
using DravaZo.Functions.Settings;
using System;
using System.IO;
using DravaZo.Workflow.MessageTypeOptions;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions
{
    public class EnvironmentFunctionsWithoutUI : IEnvironmentFunctions, IExtensionProcessEnvironment
    {
        /**********************************************************/
        #region Constructors

        #endregion
        /**********************************************************/
        #region Properties

        public virtual string ExtensionProviderDirectory
        {
            // Computed on each read, so reassigning ProgramDataPath also moves the extension
            // directory; EnvironmentFunctions uses this through IExtensionProcessEnvironment.
            get => Path.Combine(ProgramDataPath, "Landario", "IntegrationSoup", "ExtensionProviders");
        }

        /// <summary>
        /// Resolved once per instance at construction; subclasses may override or reassign it.
        /// </summary>
        public virtual string ProgramDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public virtual string LocalApplicationDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public virtual string ApplicationDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public virtual bool IsStandAlone { get; set; } = true;

        #endregion
        /**********************************************************/
        #region Methods

        public virtual void Invoke(Action callback)
        {
            // Runs synchronously on the calling thread with no dispatching, so exceptions reach
            // the caller.
            callback.Invoke();
        }

        public virtual MyMessageBoxResult MessageBoxShow(string messageBoxText, string caption, MyMessageBoxButton button, MyMessageBoxImage image)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The Application.Current used to be called, but that does not work in LINUX.  So this method is used instead to return false.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsRunningInWPF()
        {
            return false;
        }

        /// <summary>
        /// Thumbprint of the certificate with the private key
        /// For server based certificates
        /// </summary>
        /// <param name="certificateThumbPrint"></param>
        /// <returns>
        /// X509Certificate2
        /// </returns>
        public virtual X509Certificate2 GetCertificateFromCertificateStore(string certificateThumbPrint)
        {
            // The store is chosen by asking the registered EnvironmentFunctions.Instance, so
            // SetInstance must have been called. A WPF host reads CurrentUser\My; any other reads
            // LocalMachine\My.
            X509Store certStore = null;
            // These two strings are used only to build the not-found message.
            string storeLocation = "Local Machine";
            string storeStore = "Computers Certificate";
            if (EnvironmentFunctions.Instance.IsRunningInWPF())
            {
                certStore = new System.Security.Cryptography.X509Certificates.X509Store(StoreName.My, StoreLocation.CurrentUser);
                storeLocation = "Current User";
            }
            else
            {
                certStore = new System.Security.Cryptography.X509Certificates.X509Store(StoreName.My, StoreLocation.LocalMachine);
            }
            try
            {
                certStore.Open(OpenFlags.ReadOnly);
                // The validOnly argument is false, so expired or untrusted certificates are still
                // returned, and the first match is used.
                X509Certificate2Collection certCollection = certStore.Certificates.Find(X509FindType.FindByThumbprint, certificateThumbPrint, false);
                if (certCollection.Count == 0)
                    throw new Exception($"The certificate with thumbprint '{certificateThumbPrint}' was not found.  Certificate must be installed in the {storeStore} Store under {storeLocation} -> Personal");
                return certCollection[0];
            }
            finally
            {
                // The store is closed both after success and when the not-found exception
                // propagates.
                certStore.Close();
            }
        }

        public virtual string GetIndexHtml()
        {
            // A fixed status page whose link points to the ping endpoint.
            return "<html><body>Integration Host Server is running. . .<br><a href=\"workflowhost\\ping\\\">Click here to ping!</a></body></html>";
        }

        #endregion
    }
}
