using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send SQL commands. 
    /// </summary>
    public interface IDatabaseSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// The connection string for the database
        /// </summary>
        string ConnectionString { get; set; }

        /// <summary>
        /// The database provider to use to connect
        /// </summary>
        DataProviders DataProvider { get; set; }

        /// <summary>
        /// The parameters to assign to the SQL command.
        /// </summary>
        List<DatabaseSettingParameter> Parameters { get; }
    }
}
