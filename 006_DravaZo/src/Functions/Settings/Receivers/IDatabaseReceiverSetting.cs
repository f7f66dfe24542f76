using DravaZo.Functions.Settings.Senders;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a receiver that ultimately polls for data and regurgitates that as a message. 
    /// </summary>
    public interface IDatabaseReceiverSetting : IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled,IWorkflowPattern, ISettingWithTransformers, IReceiverExecutesPostProcessSetting
    {
        /// <summary>
        /// The connection string for the database
        /// </summary>
        string ConnectionString { get; set; }

        /// <summary>
        /// The SQL query to execute
        /// </summary>
        string SqlQuery { get; set; }

        /// <summary>
        /// The SQL query to execute on completion of the Workflow instance
        /// </summary>
        string PostExecutionSqlQuery { get; set; }

        /// <summary>
        /// The database data provider type
        /// </summary>
        DataProviders DataProvider { get; set; }

        /// <summary>
        /// The parameters to use in the query
        /// </summary>
        List<DatabaseSettingParameter> Parameters { get; }

        /// <summary>
        /// The parameters to use in the post process query
        /// </summary>
        List<DatabaseSettingParameter> PostExecutionParameters { get; }

        /// <summary>
        /// Should we end this instance after processing the result of the query.
        /// </summary>
        bool EndAfterProcessing { get; set; }

        /// <summary>
        /// The time to wait between queries. This is in reference to being an effective DataReceiver
        /// </summary>
        TimeSpan PollingInterval { get; set; }

        /// <summary>
        /// Should the post process query be executed at the end of the workflow
        /// </summary>
        bool ExecutePostProcessQuery { get; set; }
    }
}
