/*
 * Keeps an in-memory log of workflow runs and, when set, mirrors it to a database table.
 * AddMessage folds each event into its run's LogItem under the lock sync, trims the workflow's
 * list, and for database logging queues a JSON snapshot in pendingRows, keyed by item id. Flush
 * drains that queue and Write replaces the rows. GetLogs reads from memory, or from the database
 * after a Flush. The lock sync guards the dictionaries and writeSync serialises database calls;
 * this class takes writeSync before sync, never the reverse, and releases sync before database
 * work. Global variable storage uses the same connection and command helpers.
 */
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings.Senders;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// The processing log. Each MessageEvent is folded into the LogItem of its workflow run (root id and
    /// instance); events of other settings go to that item's ActivityLogItem. What is kept follows the
    /// LogSetting of the workflow (else the global one, id Guid.Empty). Records stay in memory (MaxRecords per
    /// workflow, errored ones kept up to MemoryErrorRetentionCount); with LogLocation Database each changed
    /// record is also written (at once or batched) to the table MessageLogItems of the connection string, which
    /// is created when missing. The global connection string is the system database that also holds the
    /// database-stored global variables (table GlobalVariableValues).
    /// </summary>
    public sealed class MessageLogger
    {
        private const string ItemsTable = "MessageLogItems";
        private const string GlobalsTable = "GlobalVariableValues";
        /// <summary>
        /// Used when neither the workflow nor Guid.Empty has a setting; it holds the values of a
        /// new LogSetting.
        /// </summary>
        private static readonly LogSetting DefaultSetting = new LogSetting();

        /// <summary>
        /// The only instance; the private constructor below keeps other instances from being made.
        /// </summary>
        public static MessageLogger Instance { get; } = new MessageLogger();

        /// <summary>
        /// Guards settings, logs, pendingRows, lastPurge and the batch timer fields.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Serialises all database work here: writes, log reads and global variables. It may be
        /// held while sync is taken, never the other way round.
        /// </summary>
        private readonly object writeSync = new object();
        private readonly Dictionary<Guid, LogSetting> settings = new Dictionary<Guid, LogSetting>();
        private readonly Dictionary<Guid, WorkflowLog> logs = new Dictionary<Guid, WorkflowLog>();
        /// <summary>
        /// Keyed by item id, so a newer snapshot of a run replaces one not yet written, and a flush
        /// writes each run once, in its latest state.
        /// </summary>
        private readonly Dictionary<Guid, Row> pendingRows = new Dictionary<Guid, Row>();
        /// <summary>
        /// When each workflow's rows were last purged from the database; this keeps purges to at
        /// most one an hour.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> lastPurge = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// Connection strings, after placeholder replacement, whose tables were already checked.
        /// Locked on itself, not on sync.
        /// </summary>
        private readonly HashSet<string> preparedDatabases = new HashSet<string>();
        /// <summary>
        /// Created on the first batched write and later only re-timed; it keeps calling Flush at
        /// the batch period.
        /// </summary>
        private Timer batchTimer;
        private int batchMilliseconds;

        private MessageLogger()
        {
        }

        private sealed class WorkflowLog
        {
            /// <summary>
            /// Items keeps runs in the order of their first events, oldest first; ByInstance finds
            /// the record of an instance number.
            /// </summary>
            public readonly List<LogItem> Items = new List<LogItem>();
            public readonly Dictionary<int, LogItem> ByInstance = new Dictionary<int, LogItem>();
            /// <summary>
            /// Counts events, not items, so it keeps rising when Trim drops records.
            /// </summary>
            public int Counter;
        }

        private sealed class Row
        {
            /// <summary>
            /// A snapshot taken under sync. Json is serialised when the row is queued, so later
            /// changes to the LogItem do not reach this row.
            /// </summary>
            public string ConnectionString;
            public Guid WorkflowId;
            public Guid ItemId;
            public int Instance;
            public LogItemStatus Status;
            public long StartTicks;
            public string Json;
            public int PurgeDays;
        }

        #region Settings
        /// <summary>
        /// Sets the log setting of a workflow, or the global one with Guid.Empty; null removes it.
        /// </summary>
        public void AddLogSetting(Guid workflowId, LogSetting setting)
        {
            // Guid.Empty stores the global setting that SettingFor and ConnectionStringFor fall
            // back on.
            lock (sync)
            {
                if (setting == null)
                    settings.Remove(workflowId);
                else
                    settings[workflowId] = LogSettingValues.Copy(setting);
            }
        }

        public LogSetting GetLogSetting(Guid workflowId)
        {
            lock (sync)
            {
                // Looks up only the exact id, so a workflow without its own setting gets null
                // here, not the global setting.
                return settings.TryGetValue(workflowId, out LogSetting setting) ? LogSettingValues.Copy(setting) : null;
            }
        }

        /// <summary>
        /// Reads settings without locking, so callers must hold sync. Lookup order: the workflow's
        /// setting, then the global one, then DefaultSetting.
        /// </summary>
        private LogSetting SettingFor(Guid workflowId)
        {
            if (settings.TryGetValue(workflowId, out LogSetting setting) || settings.TryGetValue(Guid.Empty, out setting))
                return setting;
            return DefaultSetting;
        }

        /// <summary>
        /// Also needs sync held. A blank connection string of its own falls back to the global one,
        /// which may itself be null; the result is the database that Write and ReadDatabaseLogs
        /// use.
        /// </summary>
        private string ConnectionStringFor(LogSetting setting)
        {
            if (!string.IsNullOrWhiteSpace(setting?.ConnectionString))
                return setting.ConnectionString;
            return settings.TryGetValue(Guid.Empty, out LogSetting global) ? global.ConnectionString : null;
        }
        #endregion

        #region Recording
        public void AddMessage(MessageEvent messageEvent)
        {
            if (messageEvent == null)
                return;

            bool writeNow = false;
            lock (sync)
            {
                LogSetting setting = SettingFor(messageEvent.RootFunctionId);
                // A disabled setting drops the event before anything is created, so Counter does
                // not change either.
                if (!setting.IsEnabled)
                    return;

                if (!logs.TryGetValue(messageEvent.RootFunctionId, out WorkflowLog log))
                    logs[messageEvent.RootFunctionId] = log = new WorkflowLog();
                // The first event of an instance number creates the run's record, starting at the
                // event's date and marked Processing.
                if (!log.ByInstance.TryGetValue(messageEvent.Instance, out LogItem item))
                {
                    item = new LogItem { Id = Guid.NewGuid(), Instance = messageEvent.Instance, StartDate = messageEvent.Date, Status = LogItemStatus.Processing };
                    log.ByInstance[messageEvent.Instance] = item;
                    log.Items.Add(item);
                }
                Apply(item, messageEvent, setting);
                log.Counter++;
                // Trim can drop the item just updated when it is the oldest finished record. The
                // row below is still built from that item, so the database gets its final state.
                Trim(log, setting);

                if (setting.LogLocation == LogLocations.Database)
                {
                    // Replaces any unwritten snapshot of the same item.
                    pendingRows[item.Id] = new Row
                    {
                        ConnectionString = ConnectionStringFor(setting),
                        WorkflowId = messageEvent.RootFunctionId,
                        ItemId = item.Id,
                        Instance = item.Instance,
                        Status = item.Status,
                        StartTicks = item.StartDate.Ticks,
                        Json = JsonConvert.SerializeObject(item),
                        PurgeDays = setting.PurgeDays
                    };
                    // Unbatched settings write at once; batched settings only make sure the timer
                    // is running.
                    writeNow = !setting.WriteBatched;
                    if (setting.WriteBatched)
                        StartBatchTimer(setting.BatchTimerMilliseconds);
                }
            }
            // Runs after sync is released: Flush takes writeSync and then sync, and taking
            // writeSync while holding sync would reverse that order.
            if (writeNow)
                Flush();
        }

        /// <summary>
        /// Marks the run completed when it is still processing (the receiver was stopped before it could).
        /// </summary>
        public void ForceCompleteIfOpen(Guid rootFunctionId, int instance, WorkflowInstance workflowInstance, Guid functionId)
        {
            lock (sync)
            {
                // A CompletedDate still at DateTime.MinValue marks an open run. Without a log, a
                // record or an open run, nothing is done.
                if (!logs.TryGetValue(rootFunctionId, out WorkflowLog log) || !log.ByInstance.TryGetValue(instance, out LogItem item)
                    || item.CompletedDate != DateTime.MinValue)
                    return;
            }
            // Called outside the lock because AddMessage takes sync itself. The completion then
            // follows the usual path, settings and database write included.
            AddMessage(new MessageEvent(workflowInstance, functionId, LogItemStatus.Completed));
        }

        private static void Apply(LogItem item, MessageEvent messageEvent, LogSetting setting)
        {
            // Events from the root function update the run itself; an event with any other
            // FunctionId belongs to an activity of the run.
            LogItem target = item;
            if (messageEvent.FunctionId != messageEvent.RootFunctionId)
            {
                // An errored activity marks the whole run errored, even when activities are not
                // recorded.
                if (messageEvent.Status == LogItemStatus.Errored)
                    item.Status = LogItemStatus.Errored;
                // Returning here also skips the run's variables and the messages of this event.
                if (!setting.RecordActivities || !IsListed(setting.ActivityExemptionStyle, setting.IncludedActivities, setting.ExcludedActivities, messageEvent.FunctionId))
                    return;
                if (!item.Activities.TryGetValue(messageEvent.FunctionId, out ActivityLogItem activity))
                {
                    activity = new ActivityLogItem { Id = messageEvent.FunctionId, Instance = messageEvent.Instance, StartDate = messageEvent.Date, Status = LogItemStatus.Processing };
                    item.Activities[messageEvent.FunctionId] = activity;
                }
                // The activity's variables become the event's whole set, filtered, replacing the
                // ones it had.
                if (setting.RecordVariablesPerActivity)
                    activity.Variables = FilterVariables(messageEvent.Variables, setting);
                target = activity;
            }
            // The run keeps the latest non-null set. With RecordVariables off, FilterVariables
            // returns null and clears the run's variables.
            if (messageEvent.Variables != null)
                item.Variables = FilterVariables(messageEvent.Variables, setting);

            switch (messageEvent.DataType)
            {
                case LogItemDataType.Received:
                case LogItemDataType.Sent:
                    // Received and Sent both fill SourceMessage, and an empty message never
                    // overwrites one already kept.
                    if (setting.RecordSource && !string.IsNullOrEmpty(messageEvent.Message))
                        target.SourceMessage = Limit(messageEvent.Message, setting);
                    break;
                case LogItemDataType.Response:
                    // Has no emptiness check, so an empty response replaces an earlier one.
                    if (setting.RecordResponse)
                        target.ResponseMessage = Limit(messageEvent.Message, setting);
                    break;
                case LogItemDataType.Error:
                    // Errors are kept whatever the Record flags say.
                    target.ErrorMessage = Limit(messageEvent.Message, setting);
                    break;
            }

            // Errored sticks: Errored followed by Completed leaves the status Errored but still
            // sets CompletedDate. An error event whose status is Processing sets Errored without a
            // CompletedDate, so Trim still treats that run as open.
            if (messageEvent.Status == LogItemStatus.Errored || messageEvent.DataType == LogItemDataType.Error)
            {
                target.Status = LogItemStatus.Errored;
            }
            else if (messageEvent.Status != LogItemStatus.Processing)
            {
                if (target.Status != LogItemStatus.Errored)
                    target.Status = messageEvent.Status;
                target.CompletedDate = messageEvent.Date;
            }
        }

        /// <summary>
        /// LogAllListed keeps only values in included, and a null list keeps none. ExcludeAllListed
        /// keeps everything not in excluded, and a null list keeps all. Any other style keeps
        /// everything.
        /// </summary>
        private static bool IsListed<T>(LogExemptionStyles style, List<T> included, List<T> excluded, T value) => style switch
        {
            LogExemptionStyles.LogAllListed => included != null && included.Contains(value),
            LogExemptionStyles.ExcludeAllListed => excluded == null || !excluded.Contains(value),
            _ => true
        };

        /// <summary>
        /// Names are upper-cased before the list lookup, which compares exactly, so a variable
        /// named PatientId matches only the list entry PATIENTID. A null name is tested as an empty
        /// string. Each value is cut by Limit into a new Variable object.
        /// </summary>
        private static List<Variable> FilterVariables(List<Variable> variables, LogSetting setting)
        {
            if (!setting.RecordVariables || variables == null)
                return null;
            return variables
                .Where(variable => IsListed(setting.VariableExemptionStyle, setting.IncludedVariables, setting.ExcludedVariables, (variable.Name ?? string.Empty).ToUpperInvariant()))
                .Select(variable => new Variable { Name = variable.Name, Value = Limit(variable.Value, setting) })
                .ToList();
        }

        private static string Limit(string text, LogSetting setting)
        {
            // A MaxMessageSize of 0 or less means no limit. With a limit of 4, a 10-character text
            // keeps its first 4 characters.
            return text != null && setting.MaxMessageSize > 0 && text.Length > setting.MaxMessageSize ? text.Substring(0, setting.MaxMessageSize) : text;
        }

        /// <summary>
        /// Drops records past PurgeDays, then the oldest completed ones over MaxRecords; errored records go
        /// last while there are no more of them than MemoryErrorRetentionCount.
        /// </summary>
        private static void Trim(WorkflowLog log, LogSetting setting)
        {
            // A PurgeDays of 0 or less gives DateTime.MinValue, so no record is old enough. Open
            // runs are never purged by age.
            DateTime purgeBefore = setting.PurgeDays > 0 ? DateTime.Now.AddDays(-setting.PurgeDays) : DateTime.MinValue;
            // ToList takes a copy first, because removing from Items while enumerating it would
            // throw.
            foreach (LogItem old in log.Items.Where(item => item.StartDate < purgeBefore && item.CompletedDate != DateTime.MinValue).ToList())
                Remove(log, old);

            // Each pass recounts errored records and removes the oldest finished record that is
            // not errored; errored records can also go once there are more than the retention
            // count. Example with MaxRecords 2 and a retention count of 1: with E1 errored, C1 and
            // C2 finished and N open, E1 is kept, then C1 and C2 are removed, leaving E1 and N.
            // With no finished candidate the loop stops, so open runs can keep the list above
            // MaxRecords.
            while (log.Items.Count > setting.MaxRecords)
            {
                int errored = log.Items.Count(item => item.Status == LogItemStatus.Errored);
                LogItem victim = log.Items.FirstOrDefault(item => item.CompletedDate != DateTime.MinValue
                    && (item.Status != LogItemStatus.Errored || errored > setting.MemoryErrorRetentionCount));
                if (victim == null)
                    break;
                Remove(log, victim);
            }
        }

        private static void Remove(WorkflowLog log, LogItem item)
        {
            log.Items.Remove(item);
            // Drops the index entry only when it points at this very item. After that, an event
            // with the same instance number starts a new record.
            if (log.ByInstance.TryGetValue(item.Instance, out LogItem current) && current == item)
                log.ByInstance.Remove(item.Instance);
        }
        #endregion

        #region Reading
        /// <summary>
        /// A page of the workflow's records, newest first. fromDate/toDate bound the start date (default: no
        /// bound); the only* flags keep those statuses (none set: all); activities and variables are copied only
        /// when asked for. ServerCount is the number of matching records, Counter changes with every event.
        /// </summary>
        public LogResults GetLogs(Guid workflowId, int offset, int count, DateTime fromDate, DateTime toDate,
            bool onlyErrored, bool onlyFiltered, bool onlyProcessing, bool includeVariables, bool includeActivities)
        {
            // The flags combine: a record passes when its status matches any flag that is set.
            var statuses = new List<LogItemStatus>();
            if (onlyErrored) statuses.Add(LogItemStatus.Errored);
            if (onlyFiltered) statuses.Add(LogItemStatus.Filtered);
            if (onlyProcessing) statuses.Add(LogItemStatus.Processing);
            // A default DateTime means no bound and is mapped to the extreme tick value.
            long from = fromDate == default ? long.MinValue : fromDate.Ticks;
            long to = toDate == default ? long.MaxValue : toDate.Ticks;
            // Negative paging values become 0. A count of 0 gives an empty page, but ServerCount
            // is still filled.
            offset = Math.Max(0, offset);
            count = Math.Max(0, count);

            LogSetting setting;
            string connectionString;
            var results = new LogResults { LogItems = new List<LogItem>() };
            lock (sync)
            {
                setting = SettingFor(workflowId);
                connectionString = ConnectionStringFor(setting);
                results.RecordVariablesPerActivity = setting.RecordVariablesPerActivity;
                // Without a log in memory, Counter stays 0 and memory mode returns nothing;
                // database mode still reads below.
                if (logs.TryGetValue(workflowId, out WorkflowLog log))
                {
                    results.Counter = log.Counter;
                    if (setting.LogLocation == LogLocations.Memory)
                    {
                        // Enumerable.Reverse yields a reversed sequence and leaves Items as it is,
                        // whereas List.Reverse would reverse the live list in place.
                        List<LogItem> matching = Enumerable.Reverse(log.Items)
                            .Where(item => item.StartDate.Ticks >= from && item.StartDate.Ticks <= to && (statuses.Count == 0 || statuses.Contains(item.Status)))
                            .ToList();
                        results.ServerCount = matching.Count;
                        // The copies are made while sync is held, so returned items do not change
                        // when later events update the live records.
                        results.LogItems = matching.Skip(offset).Take(count).Select(item => Copy(item, new LogItem(), includeActivities, includeVariables)).ToList();
                    }
                }
            }
            // The database read runs outside sync, since it flushes and takes writeSync.
            if (setting.LogLocation == LogLocations.Database)
                ReadDatabaseLogs(results, connectionString, workflowId, offset, count, from, to, statuses, includeActivities, includeVariables);
            return results;
        }

        /// <summary>
        /// Activities are copied one level deep, without their own activities. Variable lists
        /// become new lists that hold the same Variable objects.
        /// </summary>
        private static T Copy<T>(LogItem source, T copy, bool activities, bool variables) where T : LogItem
        {
            copy.Id = source.Id;
            copy.Instance = source.Instance;
            copy.Status = source.Status;
            copy.StartDate = source.StartDate;
            copy.CompletedDate = source.CompletedDate;
            copy.SourceMessage = source.SourceMessage;
            copy.ResponseMessage = source.ResponseMessage;
            copy.ErrorMessage = source.ErrorMessage;
            copy.Variables = variables ? source.Variables?.ToList() : null;
            if (activities && source.Activities != null)
            {
                foreach (ActivityLogItem activity in source.Activities.Values)
                    copy.Activities[activity.Id] = Copy(activity, new ActivityLogItem(), false, variables);
            }
            return copy;
        }
        #endregion

        #region Database
        private void StartBatchTimer(int milliseconds)
        {
            // A period of 0 or less becomes 1 ms. This method runs under sync, which also guards
            // batchTimer and batchMilliseconds; the timer is only re-timed when the period
            // changes.
            milliseconds = Math.Max(1, milliseconds);
            if (batchTimer == null)
                batchTimer = new Timer(_ => Flush(), null, milliseconds, milliseconds);
            else if (batchMilliseconds != milliseconds)
                batchTimer.Change(milliseconds, milliseconds);
            batchMilliseconds = milliseconds;
        }

        /// <summary>
        /// Writes the waiting records now; taking them inside the write lock keeps a record's newer state from
        /// being overwritten by an older one.
        /// </summary>
        private void Flush()
        {
            lock (writeSync)
            {
                List<Row> rows;
                lock (sync)
                {
                    // Rows queued while this batch is written wait in the emptied dictionary for
                    // the next flush.
                    rows = pendingRows.Values.ToList();
                    pendingRows.Clear();
                }
                if (rows.Count > 0)
                    Write(rows);
            }
        }

        /// <summary>
        /// Replaces each record's row (delete and insert in one transaction) and deletes rows of the workflow
        /// older than PurgeDays, at most once an hour. A failure is logged and does not stop the workflow.
        /// </summary>
        private void Write(List<Row> rows)
        {
            lock (writeSync)
            {
                // One connection per distinct connection string. A null string is grouped as
                // empty, and that group is rejected with a logged error.
                foreach (var group in rows.GroupBy(row => row.ConnectionString ?? string.Empty))
                {
                    try
                    {
                        if (group.Key.Length == 0)
                            throw new InvalidOperationException("The log is set to the database, but no connection string is set for it or for the server.");
                        using DbConnection connection = OpenDatabase(group.Key, out DataProviders provider);
                        foreach (Row row in group)
                        {
                            using DbTransaction transaction = connection.BeginTransaction();
                            // Ids are written in their 36-character string form, which fits the
                            // VARCHAR(36) columns that CreateTables makes.
                            Execute(connection, transaction, provider, $"DELETE FROM {ItemsTable} WHERE ItemId = @id", ("id", row.ItemId.ToString()));
                            Execute(connection, transaction, provider, $"INSERT INTO {ItemsTable} (ItemId, WorkflowId, InstanceId, Status, StartTicks, ItemJson) VALUES (@id, @workflow, @instance, @status, @start, @json)",
                                ("id", row.ItemId.ToString()), ("workflow", row.WorkflowId.ToString()), ("instance", row.Instance), ("status", (int)row.Status), ("start", row.StartTicks), ("json", row.Json));
                            // Each row commits on its own, so a failure part-way through leaves
                            // the group's earlier rows written.
                            transaction.Commit();
                        }
                        foreach (Row row in group.Where(row => row.PurgeDays > 0))
                        {
                            lock (sync)
                            {
                                // The check and the time stamp happen under sync. The stamp is set
                                // before the delete runs, so after a failed purge the next attempt
                                // still waits an hour.
                                if (lastPurge.TryGetValue(row.WorkflowId, out DateTime last) && last > DateTime.Now.AddHours(-1))
                                    continue;
                                lastPurge[row.WorkflowId] = DateTime.Now;
                            }
                            // The cutoff uses the row's PurgeDays, which is the setting's value
                            // when the row was queued.
                            Execute(connection, null, provider, $"DELETE FROM {ItemsTable} WHERE WorkflowId = @workflow AND StartTicks < @before",
                                ("workflow", row.WorkflowId.ToString()), ("before", DateTime.Now.AddDays(-row.PurgeDays).Ticks));
                        }
                    }
                    catch (Exception ex)
                    {
                        // The group's rows were already taken from pendingRows and are not queued
                        // again; the other groups are still written.
                        Log.Instance?.Error(ex, "Could not write the message log to the database: " + ex.Message);
                    }
                }
            }
        }

        private void ReadDatabaseLogs(LogResults results, string connectionString, Guid workflowId, int offset, int count, long from, long to,
            List<LogItemStatus> statuses, bool activities, bool variables)
        {
            // Unlike Write, which logs the error, this throws to the caller when the connection
            // string is missing.
            if (string.IsNullOrWhiteSpace(connectionString))
                throw new InvalidOperationException("The log is set to the database, but no connection string is set for it or for the server.");
            // Writes the queued rows first, so the read sees the latest state.
            Flush();

            var values = new List<(string, object)> { ("workflow", workflowId.ToString()), ("from", from), ("to", to) };
            string where = $"FROM {ItemsTable} WHERE WorkflowId = @workflow AND StartTicks >= @from AND StartTicks <= @to";
            // Each chosen status gets its own parameter: Errored and Filtered give Status IN
            // (@status0, @status1).
            if (statuses.Count > 0)
            {
                where += " AND Status IN (" + string.Join(", ", statuses.Select((status, i) => "@status" + i)) + ")";
                values.AddRange(statuses.Select((status, i) => ("status" + i, (object)(int)status)));
            }

            var items = new List<LogItem>();
            lock (writeSync)
            {
                using DbConnection connection = OpenDatabase(connectionString, out DataProviders provider);
                // The count uses the same conditions as the page, so ServerCount is the number of
                // all matching rows, not only those on the page.
                using (DbCommand command = CreateCommand(connection, null, provider, "SELECT COUNT(*) " + where, values.ToArray()))
                {
                    results.ServerCount = Convert.ToInt32(command.ExecuteScalar());
                }
                using (DbCommand command = CreateCommand(connection, null, provider, "SELECT ItemJson " + where + " ORDER BY StartTicks DESC", values.ToArray()))
                using (DbDataReader reader = command.ExecuteReader())
                {
                    // Paging is done while reading. With offset 20 and count 10, rows 0 to 19 are
                    // read and skipped, rows 20 to 29 are parsed, and the loop stops once 10 items
                    // are held.
                    for (int index = 0; items.Count < count && reader.Read(); index++)
                    {
                        if (index < offset)
                            continue;
                        LogItem item = JsonConvert.DeserializeObject<LogItem>(reader.GetString(0));
                        // The stored JSON holds the whole record; Copy then drops the activities
                        // or variables that were not asked for.
                        items.Add(Copy(item, new LogItem(), activities, variables));
                    }
                }
            }
            results.LogItems = items;
        }

        /// <summary>
        /// The value of a global variable stored in the system database, or null.
        /// </summary>
        public string GlobalVariableGet(string name)
        {
            lock (writeSync)
            {
                using DbConnection connection = OpenDatabase(SystemDatabaseConnectionString(), out DataProviders provider);
                using DbCommand command = CreateCommand(connection, null, provider, $"SELECT VariableValue FROM {GlobalsTable} WHERE VariableName = @name", ("name", name));
                // ExecuteScalar gives null when no row matches and DBNull for a NULL value; both
                // become null.
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        /// <summary>
        /// Stores a global variable in the system database; null deletes it.
        /// </summary>
        public void GlobalVariableSet(string name, string value)
        {
            lock (writeSync)
            {
                using DbConnection connection = OpenDatabase(SystemDatabaseConnectionString(), out DataProviders provider);
                using DbTransaction transaction = connection.BeginTransaction();
                // The delete followed by the insert, in one transaction, replaces any existing
                // value; a null value leaves only the delete.
                Execute(connection, transaction, provider, $"DELETE FROM {GlobalsTable} WHERE VariableName = @name", ("name", name));
                if (value != null)
                    Execute(connection, transaction, provider, $"INSERT INTO {GlobalsTable} (VariableName, VariableValue) VALUES (@name, @value)", ("name", name), ("value", value));
                transaction.Commit();
            }
        }

        private string SystemDatabaseConnectionString()
        {
            lock (sync)
            {
                // Only the global setting's connection string is used. Callers already hold
                // writeSync, so sync is taken second, as elsewhere in this class.
                if (settings.TryGetValue(Guid.Empty, out LogSetting global) && !string.IsNullOrWhiteSpace(global.ConnectionString))
                    return global.ConnectionString;
            }
            throw new InvalidOperationException("Global variables stored in the database need the system database: set the connection string of the server's log settings.");
        }

        /// <summary>
        /// Opens the database (global variables in the connection string are replaced first) and creates the
        /// log tables the first time they are missing.
        /// </summary>
        private DbConnection OpenDatabase(string connectionString, out DataProviders provider)
        {
            // Placeholders are replaced first, so provider detection and the set of prepared
            // databases both see the resolved string.
            if (connectionString.Contains("${"))
                connectionString = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(connectionString);
            provider = DetectSqlClientVersion(connectionString);
            DbConnection connection = DatabaseSender.GetDbConnection(provider, connectionString);
            try
            {
                connection.Open();
                bool prepared;
                lock (preparedDatabases)
                {
                    prepared = preparedDatabases.Contains(connectionString);
                }
                // Tables are checked once per resolved connection string for the life of this
                // logger; CreateTables tests each table before creating it.
                if (!prepared)
                {
                    CreateTables(connection, provider);
                    lock (preparedDatabases)
                    {
                        preparedDatabases.Add(connectionString);
                    }
                }
                return connection;
            }
            catch
            {
                // A failed open or table creation disposes the connection and rethrows. The string
                // is not marked as prepared, so the next open checks the tables again.
                connection.Dispose();
                throw;
            }
        }

        private static void CreateTables(DbConnection connection, DataProviders provider)
        {
            // The large-text column type for each provider; every other provider gets TEXT.
            string text = provider switch
            {
                DataProviders.SqlClient or DataProviders.SqlClientOld => "NVARCHAR(MAX)",
                DataProviders.MySql => "LONGTEXT",
                DataProviders.OracleClient => "NCLOB",
                _ => "TEXT"
            };
            // Oracle gets NUMBER(19): the largest long, 9,223,372,036,854,775,807, has 19 digits.
            string bigint = provider == DataProviders.OracleClient ? "NUMBER(19)" : "BIGINT";
            // utf8mb4 lets MySQL store any Unicode character, four-byte ones included.
            string options = provider == DataProviders.MySql ? " DEFAULT CHARSET=utf8mb4" : string.Empty;
            if (!TableExists(connection, provider, ItemsTable))
            {
                Execute(connection, null, provider, $"CREATE TABLE {ItemsTable} (ItemId VARCHAR(36) NOT NULL PRIMARY KEY, WorkflowId VARCHAR(36) NOT NULL, InstanceId INT NOT NULL, Status INT NOT NULL, StartTicks {bigint} NOT NULL, ItemJson {text} NOT NULL){options}");
                // The index matches the reads and the purge, which filter on WorkflowId and filter
                // or sort on StartTicks.
                Execute(connection, null, provider, $"CREATE INDEX IX_{ItemsTable}_Workflow ON {ItemsTable} (WorkflowId, StartTicks)");
            }
            if (!TableExists(connection, provider, GlobalsTable))
                Execute(connection, null, provider, $"CREATE TABLE {GlobalsTable} (VariableName VARCHAR(200) NOT NULL PRIMARY KEY, VariableValue {text}){options}");
        }

        private static bool TableExists(DbConnection connection, DataProviders provider, string table)
        {
            try
            {
                // WHERE 1 = 0 returns no rows, so the probe only tests whether the table can be
                // queried. Any DbException, whatever its cause, counts as a missing table.
                Execute(connection, null, provider, $"SELECT COUNT(*) FROM {table} WHERE 1 = 0");
                return true;
            }
            catch (DbException)
            {
                return false;
            }
        }

        private static void Execute(DbConnection connection, DbTransaction transaction, DataProviders provider, string sql, params (string Name, object Value)[] values)
        {
            using DbCommand command = CreateCommand(connection, transaction, provider, sql, values);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The SQL names its values @name; each provider gets its own form (":name" for Oracle, "?" in order for
        /// ODBC and OleDb) and every value goes in as a parameter.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, DataProviders provider, string sql, params (string Name, object Value)[] values)
        {
            DbCommand command = DatabaseSender.GetDbCommand(provider);
            command.Connection = connection;
            command.Transaction = transaction;
            bool positional = provider == DataProviders.Odbc || provider == DataProviders.OleDb;
            // Each @name match adds one parameter, in order of appearance, which positional ODBC
            // and OleDb need; a name used twice gets two parameters. For ODBC, "a = @id AND b =
            // @x" becomes "a = ? AND b = ?".
            command.CommandText = Regex.Replace(sql, @"@(\w+)", match =>
            {
                string name = match.Groups[1].Value;
                DbParameter parameter = DatabaseSender.GetDbParameter(provider);
                // Oracle and the positional providers get the bare name; the others keep the @
                // prefix.
                parameter.ParameterName = positional || provider == DataProviders.OracleClient ? name : "@" + name;
                // First throws when the SQL names a value that was not passed; a null value goes
                // in as DBNull.
                parameter.Value = values.First(value => value.Name == name).Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
                return positional ? "?" : provider == DataProviders.OracleClient ? ":" + name : match.Value;
            });
            return command;
        }

        /// <summary>
        /// The data provider a connection string is for: ODBC (Driver or Dsn), OleDb (Provider), SQLite (a
        /// Data Source that is a .db/.sqlite file or :memory:); otherwise the clients whose own connection string
        /// builders accept every keyword. When several do: Port 3306 means MySQL/MariaDB and 5432 PostgreSQL, then
        /// SQL Server (Microsoft.Data.SqlClient) wins, then Host or Username means PostgreSQL, else MySQL/MariaDB.
        /// A string only System.Data.SqlClient reads gives SqlClientOld.
        /// </summary>
        public static DataProviders DetectSqlClientVersion(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            // DbConnectionStringBuilder matches keywords without regard to case. Values are
            // trimmed, and a missing key gives an empty string.
            string Value(string key) => builder.TryGetValue(key, out object value) ? Convert.ToString(value)?.Trim() ?? string.Empty : string.Empty;
            bool Accepts(Func<DbConnectionStringBuilder> create)
            {
                // Only these three exception types mean "does not accept"; any other exception
                // goes to the caller.
                try { create(); return true; }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is KeyNotFoundException) { return false; }
            }

            if (builder.ContainsKey("Driver") || builder.ContainsKey("Dsn"))
                return DataProviders.Odbc;
            if (builder.ContainsKey("Provider"))
                return DataProviders.OleDb;
            string dataSource = Value("Data Source");
            // Matches :memory: or a name ending in .db, .sqlite or .sqlite3 in any case, so Data
            // Source=app.DB gives SQLite.
            if (dataSource == ":memory:" || Regex.IsMatch(dataSource, @"\.(db|sqlite3?)$", RegexOptions.IgnoreCase))
                return DataProviders.Sqlite;

            var accepted = new List<DataProviders>();
            if (Accepts(() => new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString))) accepted.Add(DataProviders.SqlClient);
            if (Accepts(() => new Npgsql.NpgsqlConnectionStringBuilder(connectionString))) accepted.Add(DataProviders.PostgreSql);
            if (Accepts(() => new MySqlConnector.MySqlConnectionStringBuilder(connectionString))) accepted.Add(DataProviders.MySql);
            // When exactly one library accepts the string, that library wins without further
            // hints.
            if (accepted.Count == 1)
                return accepted[0];
            if (accepted.Count == 0)
            {
                if (Accepts(() => new System.Data.SqlClient.SqlConnectionStringBuilder(connectionString)))
                    return DataProviders.SqlClientOld;
                // When no library accepted the string, building the Microsoft builder again throws
                // its exception to the caller.
                _ = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
            }
            // Port must be exactly 3306 or 5432 after trimming, and it only counts when that
            // provider's library accepted the string.
            if (Value("Port") == "3306" && accepted.Contains(DataProviders.MySql))
                return DataProviders.MySql;
            if (Value("Port") == "5432" && accepted.Contains(DataProviders.PostgreSql))
                return DataProviders.PostgreSql;
            if (accepted.Contains(DataProviders.SqlClient))
                return DataProviders.SqlClient;
            // Reached when several libraries accept the string, SQL Server is not among them and
            // no port hint applies; the Host and Username keywords then choose PostgreSQL.
            return builder.ContainsKey("Host") || builder.ContainsKey("Username") || builder.ContainsKey("User Name") ? DataProviders.PostgreSql : DataProviders.MySql;
        }
        #endregion
    }
}
