/*
 * Configures a source provider that takes messages from the editor's current tab, starting at the
 * current or the first message, optionally in reverse order.
 */
using System;

namespace DravaZo.Functions.Settings.SourceProviders
{
    /// <summary>
    /// Sends the messages of the editor's current tab.
    /// </summary>
    [Serializable]
    public class CurrentTabSourceProviderSetting : SourceProviderSetting, ICurrentTabSourceProviderSetting
    {
        public override string SettingDialogType => "DravaZo.Dialogs.SourceProviders.EditCurrentTabSourceProviderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.SourceProviders.CurrentTab";

        public StartLocation StartLocation { get; set; }

        public bool ReverseOrder { get; set; }

        /// <summary>
        /// CurrentItem with ReverseOrder gives "Current tab, from the current message backwards";
        /// any other StartLocation reads "first".
        /// </summary>
        public override string Details => "Current tab, from the " + (StartLocation == StartLocation.CurrentItem ? "current" : "first") + " message" + (ReverseOrder ? " backwards" : string.Empty);
    }
}
