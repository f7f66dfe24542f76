/*
 * The processing-log settings of one workflow, or of the server when the workflow id is Guid.Empty (the
 * global setting, whose ConnectionString is also the system database). LogSettingValues copies and checks
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationHost.Types
{
    public class LogSetting
    {
        public bool IsEnabled { get; set; } = true;
        public LogLocations LogLocation { get; set; } = LogLocations.Memory;
        public string ConnectionString { get; set; }
        /// <summary>Records kept in memory per workflow.</summary>
        public int MaxRecords { get; set; } = 1000;
        /// <summary>Characters kept of each message; 0 keeps all.</summary>
        public int MaxMessageSize { get; set; } = 1000000;
        /// <summary>Errored records kept in memory when older records are dropped.</summary>
        public int MemoryErrorRetentionCount { get; set; } = 100;
        /// <summary>Records older than this are deleted; 0 keeps them.</summary>
        public int PurgeDays { get; set; } = 30;
        public bool WriteBatched { get; set; }
        public int BatchTimerMilliseconds { get; set; } = 1000;
        public bool RecordSource { get; set; } = true;
        public bool RecordResponse { get; set; } = true;
        public bool RecordActivities { get; set; } = true;
        public LogExemptionStyles ActivityExemptionStyle { get; set; }
        public List<Guid> IncludedActivities { get; set; } = new List<Guid>();
        public List<Guid> ExcludedActivities { get; set; } = new List<Guid>();
        public bool RecordVariables { get; set; } = true;
        public LogExemptionStyles VariableExemptionStyle { get; set; }
        /// <summary>Upper-case variable names.</summary>
        public List<string> IncludedVariables { get; set; } = new List<string>();
        public List<string> ExcludedVariables { get; set; } = new List<string>();
        public bool RecordVariablesPerActivity { get; set; }

        internal LogSetting ShallowCopy() => (LogSetting)MemberwiseClone();
    }

    public static class LogSettingValues
    {
        public static LogSetting Copy(LogSetting setting)
        {
            if (setting == null)
                return null;
            LogSetting copy = setting.ShallowCopy();
            copy.IncludedActivities = setting.IncludedActivities?.ToList();
            copy.ExcludedActivities = setting.ExcludedActivities?.ToList();
            copy.IncludedVariables = setting.IncludedVariables?.ToList();
            copy.ExcludedVariables = setting.ExcludedVariables?.ToList();
            return copy;
        }

        /// <summary>
        /// Throws ArgumentException naming the first value that is out of range.
        /// </summary>
        public static void Validate(LogSetting setting, Guid workflowId)
        {
            if (setting == null)
                throw new ArgumentException("Log settings are required.");
            if (!Enum.IsDefined(typeof(LogLocations), setting.LogLocation))
                throw new ArgumentException("The log location is not valid.");
            if (!Enum.IsDefined(typeof(LogExemptionStyles), setting.ActivityExemptionStyle) || !Enum.IsDefined(typeof(LogExemptionStyles), setting.VariableExemptionStyle))
                throw new ArgumentException("The exemption style is not valid.");
            if (setting.MaxRecords < 1)
                throw new ArgumentException("MaxRecords must be at least 1.");
            if (setting.MaxMessageSize < 0 || setting.MemoryErrorRetentionCount < 0 || setting.PurgeDays < 0)
                throw new ArgumentException("MaxMessageSize, MemoryErrorRetentionCount and PurgeDays cannot be negative.");
            if (setting.WriteBatched && setting.BatchTimerMilliseconds < 1)
                throw new ArgumentException("BatchTimerMilliseconds must be at least 1 when writes are batched.");
            if (workflowId == Guid.Empty && setting.LogLocation == LogLocations.Database && string.IsNullOrWhiteSpace(setting.ConnectionString))
                throw new ArgumentException("Logging to the database needs a connection string.");
        }
    }
}
