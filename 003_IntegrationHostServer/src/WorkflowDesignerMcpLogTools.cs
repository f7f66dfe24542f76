/*
 * Serves the read_logs tool. ReadLogsAsync checks its arguments and resolves the calling client
 * from the HTTP user. It then answers an errors-only request directly through the dashboard
 * service and hands any other request to the page broker. Read loads a workflow's log items, and
 * Project turns them into a result. ProjectRecord builds each record: message and response are
 * elided and bounded to 8192 characters, or, in page mode, reduced to one value page, and error
 * text is gathered from the item and its activities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravaZo.MessageLog;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace IntegrationHost.Server;

[McpServerToolType]
public sealed class WorkflowDesignerMcpLogTools
    {
        /// <summary>
        /// Upper bound on count; the descriptions and error messages repeat the literal 20, so they
        /// must change with it.
        /// </summary>
        private const int MaxRecords = 20;
        /// <summary>
        /// Caps each returned part and each value page, and is the default valueLength; the
        /// descriptions and messages repeat 8192.
        /// </summary>
        private const int MaxPartCharacters = 8192;
        /// <summary>
        /// Also used when parts is omitted, so omitting it means all three; ProjectRecord tests
        /// membership, so order here has no effect.
        /// </summary>
        private static readonly string[] SupportedParts = ["message", "response", "errors"];

        [McpServerTool(
            Name = "read_logs", Title = "Read workflow log records",
            ReadOnly = true, Destructive = false, Idempotent = false,
            OpenWorld = false, UseStructuredContent = true)]
        [Description("Read recent workflow log records, newest first. parts=[\"errors\"] alone returns record status and error text under the connection's error-message setting, with no page or prompt. Message or response needs separate approval on an MCP-enabled designer page and the user's log permissions.")]
        public async Task<WorkflowDesignerMcpLogReadResult> ReadLogsAsync(
            IServiceProvider services, Guid workflowId, CancellationToken cancellationToken,
            [Description("Number of records, from 1 to 20.")] int count = 5,
            [Description("Number of newer records to skip.")] int offset = 0,
            [Description("Parts to return: message, response, errors. Omit to request all three.")] string[]? parts = null,
            [Description("Path of one elided value to page, from an [elided ...] marker. Needs count 1 and one part, message or response.")] string? valuePath = null,
            [Description("First character of the page.")] int valueOffset = 0,
            [Description("Characters in the page, at most 8192.")] int valueLength = MaxPartCharacters)
        {
            // An empty workflow ID, a count of 0 or 21, or an offset of -1 or 10001 all fail here
            // before any service is resolved.
            if (workflowId == Guid.Empty || count is < 1 or > MaxRecords || offset is < 0 or > 10000)
                throw new McpException("Provide a workflow ID, a count from 1 to 20, and an offset from 0 to 10000.");
            // An empty array is rejected, so callers must omit parts rather than send []; matching
            // is ordinal, so "Errors" fails, and the Distinct count rejects ["message","message"].
            if (parts is not null && (parts.Length == 0 || parts.Length > SupportedParts.Length ||
                parts.Any(part => !SupportedParts.Contains(part, StringComparer.Ordinal)) ||
                parts.Distinct(StringComparer.Ordinal).Count() != parts.Length))
                throw new McpException("Choose distinct log parts from message, response and errors.");
            WorkflowDesignerMcpValuePageRequest? valueRequest = null;
            if (valuePath is not null)
            {
                // parts?.Length != 1 is true when parts is null, so a page request must name its
                // part; parts[0] is only read once Length is 1.
                if (count != 1 || parts?.Length != 1 || parts[0] == "errors" ||
                    !WorkflowDesignerMcpMessageElision.IsValidPageRequest(valuePath, valueOffset, valueLength))
                    throw new McpException("To page an elided value, use count 1, one part (message or response), its valuePath, and a valueLength up to 8192.");
                valueRequest = new WorkflowDesignerMcpValuePageRequest { Path = valuePath, Offset = valueOffset, Length = valueLength };
            }
            // Resolved outside the try block, so any UnauthorizedAccessException raised here is
            // not converted by the handler below.
            var client = WorkflowDesignerMcpClientClaims.RequireClient(
                services.GetRequiredService<IHttpContextAccessor>().HttpContext?.User);
            try
            {
                // A read restricted to errors needs no page or confirmation
                // and is served synchronously.
                if (WorkflowDesignerMcpLogSharingContract.IsErrorsOnly(parts))
                    return services.GetRequiredService<WorkflowDesignerMcpDashboardService>()
                        .ReadErrorLogs(client, workflowId, offset, count, cancellationToken);
                // parts ?? SupportedParts turns an omitted parts into all three; valueRequest
                // stays null unless valuePath passed the checks above.
                return await services.GetRequiredService<WorkflowDesignerMcpPageBroker>().ReadLogsAsync(
                    workflowId, client, cancellationToken, offset, count, parts ?? SupportedParts,
                    valueRequest: valueRequest);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only the message is kept, so the caller sees the reason as a tool error, and the
                // original exception type and stack are dropped.
                throw new McpException(ex.Message);
            }
        }

        internal static WorkflowDesignerMcpLogReadResult Read(
            Guid workflowId, int offset, int count, string[] parts) =>
            Read(workflowId, offset, count, parts, null);

        internal static WorkflowDesignerMcpLogReadResult Read(
            Guid workflowId, int offset, int count, string[] parts,
            WorkflowDesignerMcpValuePageRequest? valueRequest)
        {
			// Called before the logger, so if it throws, no log query runs.
			WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();
            var logs = MessageLogger.Instance.GetLogs(
                workflowId, offset, count, default, default, false, false, false, false, true);
            // A null LogItems counts as empty, and Take(count) keeps the output within count even
            // if the logger returns more.
            return Project(workflowId, offset, (logs.LogItems ?? []).Take(count), parts, valueRequest);
        }

        internal static WorkflowDesignerMcpLogReadResult Project(
            Guid workflowId, int offset, IEnumerable<LogItem> items, string[] parts,
            WorkflowDesignerMcpValuePageRequest? valueRequest = null)
        {
            var result = new WorkflowDesignerMcpLogReadResult
            {
                WorkflowId = workflowId,
                Offset = offset,
                Records = items.Select(item => ProjectRecord(workflowId, item, parts, valueRequest)).ToArray()
            };
            // The notice appears only when some record has a non-empty ElidedValues; in page mode
            // Shorten returns before collecting elisions, so a page read never carries it.
            if (result.Records.Any(record => record.ElidedValues is { Length: > 0 }))
                result.Notice = "Large message values were elided: messages over 16 KB have each " +
                    "value over 1,024 characters replaced by an [elided ...] marker naming its path. " +
                    "To read one, ask again with valuePath set to that path, " +
                    "valueOffset and valueLength (at most 8,192 characters per page).";
            return result;
        }

        internal static WorkflowDesignerMcpLogRecord ProjectRecord(
            Guid workflowId, LogItem item, string[] parts,
            WorkflowDesignerMcpValuePageRequest? valueRequest = null)
        {
            var result = new WorkflowDesignerMcpLogRecord
            {
                RecordId = $"{workflowId:N}:{item.Instance}:{item.Id:N}:{item.StartDate.Ticks}",
                Started = item.StartDate,
                Status = Enum.IsDefined(item.Status) ? item.Status.ToString() : "Unknown"
            };
            // Filled by Shorten, message entries first and then response entries.
            var elided = new List<WorkflowDesignerMcpElidedValue>();
            string? Bound(string? text)
            {
                if (text is null) return null;
                text = WorkflowDesignerMcpDiagnosticText.RedactCredentialValues(text);
                // The length test runs on the text returned by RedactCredentialValues, not on the
                // raw text.
                if (text.Length <= MaxPartCharacters) return text;
                result.Truncated = true;
                // Cutting after a high surrogate would split a pair, so the cut moves back one: if
                // characters 8192 and 8193 form an emoji, only 8191 characters are kept.
                var length = char.IsHighSurrogate(text[MaxPartCharacters - 1]) ? MaxPartCharacters - 1 : MaxPartCharacters;
                return text[..length];
            }
            string? Shorten(string part, string? text)
            {
                if (text is null) return null;
                // In page mode the part itself stays null and only ValuePage is filled; the tool
                // allows one part, so one page per record.
                if (valueRequest is not null)
                {
                    // An unknown path fails the whole read rather than returning an empty page.
                    if (!WorkflowDesignerMcpMessageElision.TryGetValue(text, valueRequest.Path, out var value))
                        throw new McpException("No elided value has that path in this record. Use a path from an [elided ...] marker.");
                    var page = WorkflowDesignerMcpMessageElision.Page(
                        valueRequest.Path, value, valueRequest.Offset, valueRequest.Length);
                    page.Source = part;
                    // The page text goes through RedactCredentialValues, just as bounded parts do.
                    page.Text = WorkflowDesignerMcpDiagnosticText.RedactCredentialValues(page.Text);
                    result.ValuePage = page;
                    return null;
                }
                // Elision runs before Bound, so the 8192 cap applies to the elided text with its
                // markers in place.
                var elision = WorkflowDesignerMcpMessageElision.Elide(text);
                foreach (var value in elision.Elided)
                {
                    value.Source = part;
                    elided.Add(value);
                }
                return Bound(elision.Text);
            }
            if (parts.Contains("message", StringComparer.Ordinal))
                result.Message = Shorten("message", item.SourceMessage);
            if (parts.Contains("response", StringComparer.Ordinal))
                result.Response = Shorten("response", item.ResponseMessage);
            if (elided.Count > 0)
                result.ElidedValues = elided.ToArray();
            if (parts.Contains("errors", StringComparer.Ordinal))
            {
                // The item's own error comes first, then each activity's error read as a LogItem;
                // blanks are dropped, and among exact duplicates the first is kept.
                var raw = new[] { item.ErrorMessage }
                    .Concat(item.Activities?.Values.Select(activity => ((LogItem)activity).ErrorMessage) ?? [])
                    .Where(error => !string.IsNullOrWhiteSpace(error)).Distinct(StringComparer.Ordinal)
                    .Take(6).ToArray();
                if (raw.Length > 5) result.Truncated = true;
                // Redaction runs after the five are chosen, and entries that RedactOperationalText
                // leaves empty are dropped, so fewer than five may remain.
                result.Errors = raw.Take(5)
                    .Select(WorkflowDesignerMcpDiagnosticText.RedactOperationalText)
                    .Where(error => !string.IsNullOrEmpty(error)).ToArray();
            }
            return result;
        }
}
