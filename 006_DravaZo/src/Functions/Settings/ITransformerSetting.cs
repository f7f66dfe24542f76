/*
 * Setting that holds a settable list of transformer actions and variables.
 */
using System.Collections.Generic;

namespace DravaZo.Functions.Settings;

public interface ITransformerSetting : ISetting, ISettingWithVariables
{
    List<ITransformerAction> Transformers { get; set; }
}
