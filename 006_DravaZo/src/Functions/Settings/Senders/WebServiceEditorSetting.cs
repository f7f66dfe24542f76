/*
 * Configures the editor's web service sending behaviour on top of the web service sender's
 * settings. It adds whether the answer is loaded into the editor, the ids of the automatic send
 * and source provider settings, and whether variables are processed. Filters, transformers and
 * disabling are reported as unavailable.
 */
using DravaZo.Integrations;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// The editor's "send to web service" behaviour: a web service sender whose answer can be loaded into the editor.
    /// </summary>
    [Serializable]
    public class WebServiceEditorSetting : WebServiceSenderSetting, IWebServiceEditorSetting
    {
        public WebServiceEditorSetting() : base()
        {
            // The answer is loaded into the editor unless the user turns this off.
            LoadResult = true;
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditorSendingBehaviors.EditWebServiceEditorSetting";
        public override string FunctionProviderType => "DravaZo.Functions.EditorSendingBehaviors.WebServiceEditor";

        public bool LoadResult { get; set; }

        public Guid AutomaticSendSettings { get; set; }

        public Guid SourceProviderSettings { get; set; }

        [DefaultValue(true)]
        public bool ProcessVariables { get; set; } = true;

        [AiIgnore]
        public override bool FiltersNotAvailable => true;
        public override bool TransformersNotAvailable => true;
        [AiIgnore]
        public override bool DisableNotAvailable => true;

        public override string ConnectionTypeName => "Sending Behavior";
    }
}
