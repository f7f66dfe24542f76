/*
 * Message type setting with a base message and a settable collection of dynamic properties.
 */
using System.Collections.ObjectModel;
using DravaZo.Functions.Settings;

namespace DravaZo.Functions.Settings.MessageTypes;

public interface IDynamicMessageTypeSetting : IMessageTypeSetting, ISetting
{
    Collection<IDynamicProperty> Properties { get; set; }

    string BaseMessage { get; set; }
}
