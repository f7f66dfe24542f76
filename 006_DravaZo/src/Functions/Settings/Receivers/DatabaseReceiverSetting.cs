/*
 * Holds the stored options for a receiver that polls a database with a SQL query and can run a
 * second query after processing. The constructor sets an empty connection string, CSV messages and
 * an empty Parameters list, while PostExecutionParameters starts null. Upgrade and SwapActivityIds
 * both adjust this class's state before handing control to the base class.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions.Settings.Senders;
using System.ComponentModel;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class DatabaseReceiverSetting : ReceiverSetting, IDatabaseReceiverSetting, IReceiverExecutesPostProcessSetting
    {
        public DatabaseReceiverSetting()
        {
            ConnectionString = "";
            MessageType = MessageTypes.CSV;
            Parameters = new List<DatabaseSettingParameter>();
        }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditDatabaseReceiverSetting"; }
        }

        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.Receivers.DatabaseReceiver"; }
        }

        public string ConnectionString { get; set; }

        /// <summary>
        /// The DefaultValue string and the initializer both stand for ten seconds, so they have to
        /// change together.
        /// </summary>
        [DefaultValue("00:00:10")]
        [AiExampleAttribute("00:00:10")]
        public TimeSpan PollingInterval { get; set; } = TimeSpan.FromSeconds(10);

        public string SqlQuery { get; set; }

        public string PostExecutionSqlQuery { get; set; }

        public override string Details
        {
            get { return "Database Reader"; }
        }

        public override string ConnectionTypeName
        {
            get { return "Database Reader"; }
        }

        public bool EndAfterProcessing { get; set; } = false;

        /// <summary>
        /// Settings saved at a Version below 3 whose DataProvider is Automatic are pinned to
        /// SqlClientOld before base.Upgrade runs; the two unbraced ifs nest, so the base call still
        /// happens for every version.
        /// </summary>
        public override string Upgrade()
        {
            if (Version < 3)
                if (this.DataProvider == DataProviders.Automatic)
                    this.DataProvider = DataProviders.SqlClientOld;

            return base.Upgrade();
        }

        public DataProviders DataProvider { get; set; }

        public List<DatabaseSettingParameter> Parameters { get; set; }

        public List<DatabaseSettingParameter> PostExecutionParameters { get; set; }

        public bool ExecutePostProcessQuery { get; set; } = false;

        /// <summary>
        /// Alias over ExecutePostProcessQuery: both names read and write the same value, so setting
        /// either one changes the other.
        /// </summary>
        public bool ExecutePostProcess { get => ExecutePostProcessQuery; set => ExecutePostProcessQuery = value; }

        /// <summary>
        /// Rewrites FromSetting and Value of each query parameter and each post-execution parameter
        /// through the old-to-new id map, then lets the base class swap its own ids. Each list is
        /// skipped when null, which matters for PostExecutionParameters because the constructor
        /// never creates it.
        /// </summary>
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            if (Parameters != null)
            {
                foreach (var parameter in Parameters)
                {
                    parameter.FromSetting = FunctionHelpers.ReplaceActivity(parameter.FromSetting, oldAndNewGuidDictionary);
                    parameter.Value = FunctionHelpers.ReplaceActivity(parameter.Value, oldAndNewGuidDictionary);
                }
            }

            if (PostExecutionParameters != null)
            {
                foreach (var parameter in PostExecutionParameters)
                {
                    parameter.FromSetting = FunctionHelpers.ReplaceActivity(parameter.FromSetting, oldAndNewGuidDictionary);
                    parameter.Value = FunctionHelpers.ReplaceActivity(parameter.Value, oldAndNewGuidDictionary);
                }
            }

            base.SwapActivityIds(oldAndNewGuidDictionary);
        }

        private Guid transformers = Guid.Empty;

        public Guid Transformers
        {
            get
            {
                return this.transformers;
            }
            set
            {
                this.transformers = value;
            }
        }

        [AiIgnore]
        public bool TransformersNotAvailable { get; set; } = false;
    }
}
