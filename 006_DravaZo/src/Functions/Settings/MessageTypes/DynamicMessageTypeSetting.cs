/*
 * Holds the settings for a dynamic message type: a collection of dynamic properties and a base
 * message. It overrides the inherited display text and both type-name properties with fixed
 * strings.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.Settings.Receivers;

namespace DravaZo.Functions.Settings.MessageTypes
{
    [Serializable]
    public class DynamicMessageTypeSetting : MessageTypeSetting, IDynamicMessageTypeSetting
    {
        /// <summary>
        /// This property has no initializer, so it stays null until it is assigned.
        /// </summary>
        public System.Collections.ObjectModel.Collection<IDynamicProperty> Properties { get; set; }
        public string BaseMessage { get; set; }

        public override string Details
        {
            get { return "Dynamic Type"; }
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditDynamicMessageTypeSetting";
            }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.MessageTypes.DynamicMessageType";
            }
        }
    }
}
