/*
 * Holds the stored options for a DICOM listener: the port, the local application entity title and
 * which calling titles are accepted. The association timeout carries a specified flag, so its
 * value is written only after it has been set through the property.
 */
using System;
using System.Collections.Generic;
using DravaZo.Dialogs;
using System.ComponentModel;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class DicomReceiverSetting : ReceiverSetting, IDicomReceiverSetting
    {
        /// <summary>
        /// Created lazily by GetVariables and reused afterwards.
        /// </summary>
        private Dictionary<string, IVariableCreator> variables = null;

        public DicomReceiverSetting()
        {
            Port = 104;
            OurAET = "DRAVAZO_SCP";
            AcceptedCallingAETs = "*";
            MessageType = MessageTypes.JSON;
            // Assigned to the field directly so the specified flag stays false and the default 30
            // is not serialized; when the setting is read back, this constructor supplies 30
            // again.
            associationTimeoutSeconds = 30;
        }

        public override string Name { get; set; }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditDicomReceiverSetting"; }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.DicomReceiver";
            }
        }

        public override string Details
        {
            get { return $"Receive on DICOM port {Port} (AET: {OurAET})"; }
        }

        public override string ConnectionTypeName
        {
            get { return "DICOM"; }
        }

        /// <summary>
        /// Returns the same empty dictionary instance on every call after the first, so anything a
        /// caller adds stays visible to later callers.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            if (this.variables != null)
            {
                return this.variables;
            }
            this.variables = new Dictionary<string, IVariableCreator>();
            return this.variables;
        }

        private Guid transformers = Guid.Empty;

        public Guid Transformers
        {
            get
            {
                return this.transformers;
            }
            set
            {
                this.transformers = value;
            }
        }

        [AiIgnore]
        public bool TransformersNotAvailable { get; set; } = false;

        [DefaultValue(104)]
        public int Port { get; set; }

        [DefaultValue("DRAVAZO_SCP")]
        public string OurAET { get; set; }

        [DefaultValue("*")]
        public string AcceptedCallingAETs { get; set; }

        private int associationTimeoutSeconds;
        private bool associationTimeoutSecondsSpecified;

        public int AssociationTimeoutSeconds
        {
            get { return associationTimeoutSeconds; }
            set
            {
                associationTimeoutSeconds = value;
                associationTimeoutSecondsSpecified = true;
            }
        }

        public bool ShouldSerializeAssociationTimeoutSeconds() => associationTimeoutSecondsSpecified;
    }
}
