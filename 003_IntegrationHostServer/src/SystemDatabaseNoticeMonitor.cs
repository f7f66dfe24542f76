/*
 * Tracks whether the central settings database can be reached and has the expected version, and
 * turns the result into one host notice. A five-minute timer and RequestRefresh only raise a flag,
 * and at most one background drain loop turns pending flags into RefreshAsync calls, so bursts of
 * requests collapse into few probes. RefreshAsync runs one probe at a time with a ten-second limit
 * and publishes only when the state or connection string differs from the last published pair.
 * Static helpers classify versions and SQL error numbers and rewrite the notice list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Types;
using Microsoft.Data.SqlClient;
using DravaZo.Functions.Senders;
using DravaZo.GlobalVariables;
using DravaZo.MessageLog;

namespace IntegrationHost.Server
{
    internal sealed class SystemDatabaseNoticeMonitor : IDisposable
    {
        /// <summary>
        /// Marks this monitor's notice so ApplyNotice can find and replace it rather than adding a
        /// duplicate.
        /// </summary>
        internal const string NotificationCode = "SystemDatabaseReadiness";
        /// <summary>
        /// Guards StartHost and StopHost so at most one host monitor exists; RequestRefresh reads
        /// hostMonitor without this lock.
        /// </summary>
        private static readonly object hostLifecycle = new object();
        private static SystemDatabaseNoticeMonitor? hostMonitor;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Lets only one RefreshAsync run at a time, so probe results and the
        /// lastState/lastConnection pair are not interleaved.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        /// <summary>
        /// StartHost wires these three delegates to the host; the constructor takes them so probing
        /// and publishing can be swapped.
        /// </summary>
        private readonly Func<string> getConnection;
        private readonly Func<string, CancellationToken, Task<SystemDatabaseNoticeState>> probe;
        private readonly Action<SystemDatabaseNoticeState> publish;
        private Timer? timer;
        /// <summary>
        /// Together with lastState, holds the last published pair; both start null, so the first
        /// result is always published.
        /// </summary>
        private string? lastConnection;
        private SystemDatabaseNoticeState? lastState;
        /// <summary>
        /// Set to 1 when a refresh is pending and cleared by the drain loop as it consumes it.
        /// </summary>
        private int requested;
        /// <summary>
        /// 1 while a drain task is running, so QueueRefresh starts at most one.
        /// </summary>
        private int draining;

        internal SystemDatabaseNoticeMonitor(Func<string> getConnection, Func<string, CancellationToken, Task<SystemDatabaseNoticeState>> probe, Action<SystemDatabaseNoticeState> publish)
        {
            this.getConnection = getConnection;
            this.probe = probe;
            this.publish = publish;
        }

        internal static void StartHost()
        {
            lock (hostLifecycle)
            {
                // Monitor locks are reentrant, so this nested StopHost disposes any earlier
                // monitor before the new one replaces it.
                StopHost();
                var monitor = new SystemDatabaseNoticeMonitor(
                    delegate { return WorkflowHost.TryGetLoadedSystemDatabaseConnection(out string connection) ? connection : string.Empty; },
                    ProbeAsync,
                    state => WorkflowHost.Instance.ApplySystemDatabaseNotice(state));
                // The timer is created stopped and started only after it is stored in
                // monitor.timer and hostMonitor, so even the zero-delay first tick finds the
                // monitor fully registered.
                monitor.timer = new Timer(_ => monitor.QueueRefresh(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                hostMonitor = monitor;
                monitor.timer.Change(TimeSpan.Zero, TimeSpan.FromMinutes(5));
            }
        }

        internal static void StopHost()
        {
            lock (hostLifecycle)
            {
                // Clearing the field atomically means unlocked RequestRefresh callers see either
                // the old monitor or null, never a disposed one left in place.
                SystemDatabaseNoticeMonitor? monitor = Interlocked.Exchange(ref hostMonitor, null);
                monitor?.Dispose();
            }
        }

        internal static void RequestRefresh()
        {
            // With no running monitor the request is simply dropped.
            hostMonitor?.QueueRefresh();
        }

        private void QueueRefresh()
        {
            if (lifetime.IsCancellationRequested)
            {
                return;
            }
            // The flag is set before draining is checked, so a loop that is already running always
            // sees this request; for example, three calls during one probe leave requested at 1
            // and cause exactly one more RefreshAsync.
            Interlocked.Exchange(ref requested, 1);
            // Only the caller that moves draining from 0 to 1 starts a drain task.
            if (Interlocked.CompareExchange(ref draining, 1, 0) == 0)
            {
                Task.Run(DrainAsync);
            }
        }

        private async Task DrainAsync()
        {
            try
            {
                // Exchange reads and clears the flag in one step; requests that arrive while
                // RefreshAsync runs set it again, so the loop does one more pass.
                while (!lifetime.IsCancellationRequested && Interlocked.Exchange(ref requested, 0) != 0)
                {
                    // A failing refresh is dropped here so later requests still run and draining
                    // is still reset.
                    try
                    {
                        await RefreshAsync().ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref draining, 0);
                // A request that came after the loop's last Exchange but before draining was reset
                // saw draining at 1 and started nothing, so it is picked up here.
                if (!lifetime.IsCancellationRequested && Volatile.Read(ref requested) != 0)
                {
                    QueueRefresh();
                }
            }
        }

        internal async Task RefreshAsync()
        {
            // Throws OperationCanceledException once the monitor is disposed, which ends the drain
            // loop.
            await serial.WaitAsync(lifetime.Token).ConfigureAwait(false);
            try
            {
                string connection = getConnection() ?? string.Empty;
                SystemDatabaseNoticeState state;
                if (string.IsNullOrWhiteSpace(connection))
                {
                    state = SystemDatabaseNoticeState.NotConfigured;
                }
                else
                {
                    // The linked source cancels the probe after ten seconds or on disposal,
                    // whichever comes first.
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(10));
                        try
                        {
                            state = await probe(connection, timeout.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
                        {
                            state = SystemDatabaseNoticeState.Unavailable;
                        }
                    }
                }

                lifetime.Token.ThrowIfCancellationRequested();
                // The connection is read again, and if it changed during the probe the stale
                // result is dropped without touching the last published pair.
                if (!string.Equals(connection, getConnection() ?? string.Empty, StringComparison.Ordinal))
                {
                    return; // Settings changed while probing.
                }
                if (lastState == state && string.Equals(connection, lastConnection, StringComparison.Ordinal))
                {
                    return;
                }
                // Publishing happens before the pair is recorded, so if publish throws, the next
                // refresh tries the same state again.
                publish(state);
                lastState = state;
                lastConnection = connection;
            }
            finally
            {
                serial.Release();
            }
        }

        /// <summary>
        /// Resolves global placeholders, picks the SQL provider, checks the connection policy, then
        /// opens a short-lived connection and reads the version from a stored procedure.
        /// Cancellation is rethrown so RefreshAsync can tell a timeout from shutdown, and every
        /// other failure is mapped to a notice state.
        /// </summary>
        internal static async Task<SystemDatabaseNoticeState> ProbeAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                string resolved = GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(connectionString);
                DravaZo.Functions.Settings.Senders.DataProviders provider = MessageLogger.DetectSqlClientVersion(resolved);
                SystemDatabaseConnectionPolicy.Validate(resolved, provider);
                using (DbConnection connection = DatabaseSender.GetDbConnection(provider, ProbeConnectionString(resolved)))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (DbCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "dbo.DataBaseVersionGet";
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandTimeout = 5;
                        object? value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                        // A null, DBNull, non-integer or below-1 value is reported as Missing; for
                        // example "abc" or 0 both give Missing.
                        if (value == null || value == DBNull.Value || !int.TryParse(Convert.ToString(value), out int version) || version < 1)
                        {
                            return SystemDatabaseNoticeState.Missing;
                        }
                        return ClassifyVersion(version);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (DbException ex)
            {
                // Reflection reads Number from whichever provider's exception type was thrown; if
                // there is no such property, 0 is passed and the result is Unavailable.
                int? number = ex.GetType().GetProperty("Number")?.GetValue(ex) as int?;
                return ClassifySqlError(number ?? 0);
            }
            catch (UnauthorizedAccessException)
            {
                return SystemDatabaseNoticeState.AccessDenied;
            }
            catch (ArgumentException)
            {
                return SystemDatabaseNoticeState.InvalidConfiguration;
            }
            catch (Exception)
            {
                return SystemDatabaseNoticeState.Unavailable;
            }
        }

        /// <summary>
        /// Version 4 is current: 3 gives Outdated, 4 gives Current and 5 gives Newer.
        /// </summary>
        internal static SystemDatabaseNoticeState ClassifyVersion(int version)
        {
            if (version < 1) return SystemDatabaseNoticeState.Missing;
            if (version < 4) return SystemDatabaseNoticeState.Outdated;
            if (version == 4) return SystemDatabaseNoticeState.Current;
            return SystemDatabaseNoticeState.Newer;
        }

        /// <summary>
        /// Drops both timeout aliases, forces a five-second connect timeout and turns pooling off,
        /// so every probe opens a fresh connection with a short wait.
        /// </summary>
        internal static string ProbeConnectionString(string resolved)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = resolved };
            builder.Remove("Connection Timeout");
            builder.Remove("Timeout");
            builder["Connect Timeout"] = 5;
            builder["Pooling"] = false;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Three error numbers map to AccessDenied and 2812 maps to Missing; every other number,
        /// including 0, maps to Unavailable.
        /// </summary>
        internal static SystemDatabaseNoticeState ClassifySqlError(int number)
        {
            switch (number)
            {
                case 18456:
                case 229:
                case 916: return SystemDatabaseNoticeState.AccessDenied;
                case 2812: return SystemDatabaseNoticeState.Missing;
                default: return SystemDatabaseNoticeState.Unavailable;
            }
        }

        /// <summary>
        /// Current, NotConfigured and any unlisted state return null, meaning no notice is shown.
        /// </summary>
        internal static string? MessageFor(SystemDatabaseNoticeState state)
        {
            switch (state)
            {
                case SystemDatabaseNoticeState.Outdated: return "The System Database needs an update. Open System Database settings to review the backup, test and update steps.";
                case SystemDatabaseNoticeState.Newer: return "The System Database is newer than this application. Upgrade the application before changing the database.";
                case SystemDatabaseNoticeState.Missing: return "The System Database version could not be read because its installation is missing or incomplete. Review System Database settings; no update has been run.";
                case SystemDatabaseNoticeState.AccessDenied: return "The host does not have permission to check the System Database. Review its connection and database access in System Database settings.";
                case SystemDatabaseNoticeState.InvalidConfiguration: return "The System Database connection configuration is invalid. Review System Database settings.";
                case SystemDatabaseNoticeState.Unavailable: return "The System Database could not be reached or checked. Review its connection in System Database settings. Its version has not been determined.";
                default: return null;
            }
        }

        /// <summary>
        /// Removes host-level entries (empty WorkflowId) that carry this code, the older logger
        /// code or the legacy text without a code, then adds one fresh notice when the state has a
        /// message. Returns whether the list changed: Current with no old notice gives false, and
        /// any state with a message gives true.
        /// </summary>
        internal static bool ApplyNotice(List<Notification> notices, SystemDatabaseNoticeState state)
        {
            // Only refresh this system-owned notice; other host health messages are kept.
            int removed = notices.RemoveAll(item => item.WorkflowId == Guid.Empty
                && (item.UniquenessCode == NotificationCode
                    || item.UniquenessCode == "MessageLoggerDBOutOfDate"
                    || string.IsNullOrEmpty(item.UniquenessCode) && item.Text == "The Message Logger database is out of date.  Please update your database by going to Settings->Message Logs. Then click Test on the Connection String."));
            string? message = MessageFor(state);
            if (message == null)
            {
                return removed > 0;
            }
            notices.Add(new Notification(message, false, NotificationCode) { ActionCode = "open-system-database" });
            return true;
        }

        /// <summary>
        /// Cancelling first stops queued ticks and drains and cancels a waiting or running refresh
        /// before the timer is released.
        /// </summary>
        public void Dispose()
        {
            lifetime.Cancel();
            timer?.Dispose();
        }
    }
}
