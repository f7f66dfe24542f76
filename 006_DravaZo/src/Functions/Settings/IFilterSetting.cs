using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Data defining what is needed to define a filter
    /// </summary>
    public interface IFilterSetting : ISetting, ITransformerSetting, ISettingWithVariables
    {
        List<MessageFilters.MessageFilter> Filters { get; }
    }
}
