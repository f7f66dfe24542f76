/*
 * Answers an on-demand status request for the settings database within a fifteen-second budget and
 * reports a state name instead of throwing. Only one probe runs at a time; a caller that waits too
 * long for the slot or for the probe gets TimedOut, while the probe keeps running in the
 * background and frees the slot only when it finishes. ProbeAsync resolves variables, checks
 * connection policy, opens a connection with a bounded connect timeout, and reads and validates
 * the installed version, mapping each failure to a state.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Types;
using DravaZo.Functions.Senders;
using DravaZo.GlobalVariables;
using DravaZo.MessageLog;

namespace IntegrationHost.Server
{
    internal static class SystemDatabaseStatusProbe
    {
        /// <summary>
        /// Covers both waiting for Gate and running the probe.
        /// </summary>
        internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(15);
        /// <summary>
        /// The single probe slot shared by every caller.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);

        internal static async Task<SystemDatabaseStatusResult> CheckAsync(string connectionString, CancellationToken requestAborted)
        {
            // A blank string returns at once without taking the slot or opening a connection.
            if (string.IsNullOrWhiteSpace(connectionString)) return Result("NotConfigured");
            var budget = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
            budget.CancelAfter(Budget);
            CancellationToken token = budget.Token;
            try { await Gate.WaitAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { budget.Dispose(); requestAborted.ThrowIfCancellationRequested(); return Result("TimedOut"); }
            // Native SQL calls cannot all observe cancellation. They keep the single probe slot
            // and its connection. The deadline only abandons the caller.
            var abandoned = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completes abandoned when the budget expires or the request aborts; asynchronous
            // continuations keep the awaiting code from running inside the cancel callback.
            CancellationTokenRegistration cancellationRegistration = token.Register(() => abandoned.TrySetResult(true), useSynchronizationContext: false);
            Task<SystemDatabaseStatusResult> work;
            // Task.Run keeps synchronous parts of the probe from blocking this caller past the
            // WhenAny below.
            try { work = Task.Run(async () => await ProbeAsync(connectionString, token).ConfigureAwait(false)); }
            catch
            {
                cancellationRegistration.Dispose();
                Gate.Release();
                budget.Dispose();
                throw;
            }
            // Release the probe slot only once the background work has finished.
            _ = work.ContinueWith(_ =>
            {
                cancellationRegistration.Dispose();
                Gate.Release();
                budget.Dispose();
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            Task completed = await Task.WhenAny(work, abandoned.Task).ConfigureAwait(false);
            if (!ReferenceEquals(completed, work))
            {
                // Abandonment caused by the client abort throws OperationCanceledException; budget
                // expiry returns TimedOut.
                requestAborted.ThrowIfCancellationRequested();
                return Result("TimedOut");
            }
            // ProbeAsync catches every exception, so a finished probe always yields a result.
            return await work.ConfigureAwait(false);
        }

        private static async Task<SystemDatabaseStatusResult> ProbeAsync(string connectionString, CancellationToken cancellationToken)
        {
            try
            {
                // Placeholders are substituted only when present; if the text still holds a ${...}
                // reference afterwards, the probe stops with UnresolvedVariable.
                string resolved = ContainsVariableReference(connectionString)
                    ? GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(connectionString)
                    : connectionString;
                if (ContainsVariableReference(connectionString) && ContainsVariableReference(resolved)) return Result("UnresolvedVariable");
                // Report an unencrypted connection as a policy rejection instead of connecting.
                DravaZo.Functions.Settings.Senders.DataProviders provider = MessageLogger.DetectSqlClientVersion(resolved);
                // Only these two exact encryption messages become PolicyRejected, carrying the
                // message; any other ArgumentException reaches the outer catch as
                // InvalidConfiguration.
                try { SystemDatabaseConnectionPolicy.Validate(resolved, provider); }
                catch (ArgumentException error) when (string.Equals(error.Message, "System Database permissions require encrypted SQL connections. Encrypt=False or Encrypt=Optional is not supported. Set Encrypt=True, Encrypt=Mandatory or Encrypt=Strict explicitly; no connection settings were changed.", StringComparison.Ordinal)
                    || string.Equals(error.Message, "The selected legacy SQL driver defaults to optional encryption when Encrypt is omitted. System Database permissions require encryption. Add Encrypt=True explicitly or select the existing modern SQL driver setting; no connection settings were changed.", StringComparison.Ordinal))
                {
                    return new SystemDatabaseStatusResult { State = "PolicyRejected", PolicyMessage = error.Message };
                }
                // Checked between steps because ReadInstalledVersion and ValidateCurrent take no
                // token.
                cancellationToken.ThrowIfCancellationRequested();
                using (DbConnection connection = DatabaseSender.GetDbConnection(provider, StatusConnectionString(resolved)))
                {
                    await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                    int version;
                    try { version = SystemDatabasePermissionsUpgrade.ReadInstalledVersion(connection, null); }
                    catch (InvalidOperationException error)
                    {
                        // A message containing "newer than this application" gives Newer; any
                        // other InvalidOperationException gives Incomplete.
                        return Result(error.Message.IndexOf("newer than this application", StringComparison.OrdinalIgnoreCase) >= 0 ? "Newer" : "Incomplete");
                    }
                    // 0 gives NotInstalled, 1 to 3 give Outdated, and 4 or more go on to
                    // ValidateCurrent.
                    if (version == 0) return Result("NotInstalled");
                    if (version < 4) return Result("Outdated");
                    cancellationToken.ThrowIfCancellationRequested();
                    try { SystemDatabasePermissionsUpgrade.ValidateCurrent(connection); }
                    catch (InvalidOperationException) { return Result("Incomplete"); }
                    return Result("Current");
                }
            }
            catch (OperationCanceledException) { return Result("TimedOut"); }
            catch (DbException error) { return Result(ClassifyDbError(error)); }
            catch (UnauthorizedAccessException) { return Result("AccessDenied"); }
            catch (ArgumentException) { return Result("InvalidConfiguration"); }
            catch (Exception) { return Result("Unavailable"); }
        }

        /// <summary>
        /// Starts from the monitor's probe string and then sets the connect timeout to the largest
        /// configured alias, clamped to five through ten seconds. Connection Timeout=30 gives 10,
        /// Timeout=7 gives 7, and no value or 3 gives 5.
        /// </summary>
        internal static string StatusConnectionString(string resolved)
        {
            string builder = SystemDatabaseNoticeMonitor.ProbeConnectionString(resolved);

            // Allow the configured connect timeout, at least five and at most ten seconds.
            var source = new DbConnectionStringBuilder { ConnectionString = resolved };
            int capSeconds = 5;
            foreach (string alias in new[] { "Connect Timeout", "Connection Timeout", "Timeout" })
            {
                if (source.TryGetValue(alias, out object? value)
                    && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int configured)
                    && configured > capSeconds)
                {
                    capSeconds = configured;
                }
            }
            var probe = new DbConnectionStringBuilder { ConnectionString = builder };
            probe["Connect Timeout"] = Math.Min(capSeconds, 10);
            return probe.ConnectionString;
        }

        private static bool ContainsVariableReference(string value)
        {
            value = value ?? string.Empty;
            // Both markers only need to appear somewhere in the text, in any order.
            return value.Contains("${") && value.Contains("}");
        }

        /// <summary>
        /// Message text is checked first, case-insensitively, for certificate and encryption
        /// failures; then Number is read by reflection, mapping -2 to TimedOut, five listed numbers
        /// to AccessDenied, and anything else, including a missing Number, to Unavailable.
        /// </summary>
        internal static string ClassifyDbError(DbException error)
        {
            string connectionText = error.Message ?? string.Empty;
            if (Contains(connectionText, "certificate chain was issued by an authority that is not trusted")
                || Contains(connectionText, "target principal name is incorrect")
                || Contains(connectionText, "certificate name mismatch")
                || Contains(connectionText, "certificate has expired")
                || Contains(connectionText, "certificate verify failed"))
            {
                return "CertificateUntrusted";
            }
            if (Contains(connectionText, "requires encryption but this machine does not support it")) return "EncryptionUnsupported";
            int number = (error.GetType().GetProperty("Number")?.GetValue(error) as int?) ?? 0;
            switch (number)
            {
                case -2: return "TimedOut";
                case 229:
                case 230:
                case 916:
                case 4060:
                case 18456: return "AccessDenied";
                default: return "Unavailable";
            }
        }
        private static bool Contains(string value, string marker) { return value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0; }
        private static SystemDatabaseStatusResult Result(string state) { return new SystemDatabaseStatusResult { State = state }; }
    }
}
