/*
 * Configures a sender that executes its message as SQL through ConnectionString and DataProvider.
 * Parameters are bound to message paths or to variable text. The response defaults to CSV. Upgrade
 * migrates older saved settings before the base upgrade runs, and SwapActivityIds rewrites
 * activity ids in the template and in each parameter.
 */
using DravaZo.Integrations;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// An activity that runs its message as SQL against a database, with bound parameters.
    /// </summary>
    [Serializable]
    public class DatabaseSenderSetting : SenderWithResponseSetting, IDatabaseSenderSetting
    {
        /// <summary>
        /// Defaults to a SQL message, a CSV response and an empty parameter list.
        /// </summary>
        public DatabaseSenderSetting() : base()
        {
            MessageType = MessageTypes.SQL;
            ResponseMessageType = MessageTypes.CSV;
            Parameters = new List<DatabaseSettingParameter>();
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditDatabaseSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.DatabaseSender";

        public string ConnectionString { get; set; }

        public DataProviders DataProvider { get; set; }

        [AiDescription("Used to add parameters to the SQL command. Value is a path in the message of FromSetting, or text with ${variables} when FromDirection is variable.")]
        public List<DatabaseSettingParameter> Parameters { get; set; }

        /// <summary>
        /// Appends the provider enum name, for example "Database Query SqlClientOld".
        /// </summary>
        public override string Details => "Database Query " + DataProvider;

        public override string ConnectionTypeName => "Database Sender";

        public override string Upgrade()
        {
            // A setting saved before version 3 with Automatic is pinned to SqlClientOld; other
            // providers and version 3 or later are left as they are. This runs before
            // base.Upgrade, so the base sees the updated provider.
            if (Version < 3)
                if (this.DataProvider == DataProviders.Automatic)
                    this.DataProvider = DataProviders.SqlClientOld;

            return base.Upgrade();
        }

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            // A null list is skipped; both the source id and the Value text can name an activity.
            foreach (var parameter in Parameters ?? new List<DatabaseSettingParameter>())
            {
                parameter.FromSetting = FunctionHelpers.ReplaceActivity(parameter.FromSetting, oldAndNewGuidDictionary);
                parameter.Value = FunctionHelpers.ReplaceActivity(parameter.Value, oldAndNewGuidDictionary);
            }
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
