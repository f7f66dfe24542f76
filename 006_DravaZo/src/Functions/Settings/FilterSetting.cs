/*
 * Keeps a list of message filters together with transformer actions, and derives variables from
 * those transformer actions.
 */
using DravaZo.MessageFilters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class FilterSetting : Setting, IFilterSetting
    {
        public FilterSetting() : base()
        {
            Transformers = new List<ITransformerAction>();
        }
        /// <summary>
        /// The constructor never creates Filters, so the null check makes Details read "0
        /// filter(s)" until a list is assigned.
        /// </summary>
        public override string Details => (Filters?.Count ?? 0) + " filter(s)";
        public override string SettingDialogType => "DravaZo.Dialogs.EditFilterSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Filters.Default";
        public override string ConnectionTypeName
        {
            get
            {
                return "Filter";
            }
        }
        public List<MessageFilter> Filters { get; set; }
        /// <summary>
        /// The custom converter handles the list of interface-typed actions during JSON reading and
        /// writing.
        /// </summary>
        [JsonConverter(typeof(TransformerActionListJsonConverter))]
        public List<ITransformerAction> Transformers { get; set; }
        /// <summary>
        /// Transformers can be null after it is assigned or deserialised, so it is recreated as
        /// empty before being passed to TransformerSetting.GetVariables.
        /// </summary>
        public Dictionary<string,IVariableCreator> GetVariables()
        {
            if (Transformers == null)
                Transformers = new List<ITransformerAction>();

            return TransformerSetting.GetVariables(Transformers);
        }



    }
}
