/*
 * A sender whose filters, transformers and disable option are always reported as unavailable,
 * while its inbound message stays available. It links to automatic-send and source-provider
 * settings by GUID and turns variable processing on by default.
 */
using DravaZo.Integrations;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class EditorSendingBehaviourSetting : SenderSetting, IEditorSendingBehaviourSetting
    {
        [DefaultValue(true)]
        public bool ProcessVariables { get; set; } = true;
        /// <summary>
        /// Only the getter is overridden, so writing the inherited setter has no effect on the
        /// value read here, which is always true.
        /// </summary>
        [AiIgnore]
        public override bool FiltersNotAvailable => true;
        public override bool TransformersNotAvailable => true;

        public override string ConnectionTypeName
        {
            get
            {
                return "Sending Behavior";
            }
        }

        public Guid AutomaticSendSettings { get; set; }
        public Guid SourceProviderSettings { get; set; }
        [AiIgnore]
        public override bool DisableNotAvailable => true;

        public override bool InboundMessageNotAvailable => false;
    }
}
