/*
 * A headless environment for a Linux service. It keeps the UI-less behaviour and sets the three
 * data paths to "/", so the inherited extension directory becomes
 * /Landario/IntegrationSoup/ExtensionProviders.
 */
using DravaZo.Workflow;
using DravaZo.Functions.Settings;
using DravaZo.Workflow.MessageTypeOptions;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions
{
    public class EnvironmentFunctionsLinuxService : EnvironmentFunctionsWithoutUI
    {
        /**********************************************************/
        #region Constructors

        #endregion
        /**********************************************************/
        #region Properties

        public override string ProgramDataPath { get; set; } = "/";

        /// <summary>
        /// These are settable, so a host can move them after construction.
        /// </summary>
        public override string LocalApplicationDataPath { get; set; } = "/";

        public override string ApplicationDataPath { get; set; } = "/";

        #endregion
        /**********************************************************/
        #region Methods

        #endregion
    }
}
