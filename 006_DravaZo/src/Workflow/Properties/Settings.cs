/*
 * Exposes the workflow library's user-scoped settings through a single shared instance. Each
 * property reads or writes the base class indexer under its own name and casts the stored object
 * back to its type. A setting with no stored value yields its DefaultSettingValue text converted
 * to that type.
 */
namespace DravaZo.Workflow.Properties
{
    /// <summary>
    /// The workflow library's per-user settings (user.config). Most of them moved to SharedSettings, which
    /// SharedSettings.UpgradeLegacyWorkflowSettings copies them to once; the MLLP sender still reads its own here.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so its indexer can be used from several threads. All
        /// callers share it through Default, so a value set in one place is read everywhere, and
        /// changes stay in memory until Save is called on it.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CurrentMessageHighlighters
        {
            // The indexer key must match the property name, since the base class finds each
            // setting through the property of that name; a mismatch fails at run time, not at
            // compile time.
            get { return ((string)(this["CurrentMessageHighlighters"])); }
            set { this["CurrentMessageHighlighters"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ValidateMessages
        {
            get { return ((bool)(this["ValidateMessages"])); }
            set { this["ValidateMessages"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ForceXPath
        {
            get { return ((bool)(this["ForceXPath"])); }
            set { this["ForceXPath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("6")]
        public double MessageStoryFontSize
        {
            // The default text "6" is converted to the double 6.0. The cast to double unboxes, so
            // the stored value must be a double and not another numeric type.
            get { return ((double)(this["MessageStoryFontSize"])); }
            set { this["MessageStoryFontSize"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("MessageTypeDescription")]
        public string MessageListDescriptionField
        {
            get { return ((string)(this["MessageListDescriptionField"])); }
            set { this["MessageListDescriptionField"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowFieldsWithEmptyValues
        {
            get { return ((bool)(this["ShowFieldsWithEmptyValues"])); }
            set { this["ShowFieldsWithEmptyValues"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TrimMessageBeforeSending
        {
            get { return ((bool)(this["TrimMessageBeforeSending"])); }
            set { this["TrimMessageBeforeSending"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("8000")]
        public string DefaultEditorTCPSendTimeout
        {
            // The timeouts are strings, so the defaults come back as the text "8000" and "20000",
            // and a reader has to convert them to a number itself.
            get { return ((string)(this["DefaultEditorTCPSendTimeout"])); }
            set { this["DefaultEditorTCPSendTimeout"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20000")]
        public string DefaultTCPSendTimeout
        {
            get { return ((string)(this["DefaultTCPSendTimeout"])); }
            set { this["DefaultTCPSendTimeout"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HL7SenderAllowMultiMessageResponse
        {
            // The default "False" means a fresh user profile reads false until the setting is
            // changed and saved.
            get { return ((bool)(this["HL7SenderAllowMultiMessageResponse"])); }
            set { this["HL7SenderAllowMultiMessageResponse"] = value; }
        }
    }
}
