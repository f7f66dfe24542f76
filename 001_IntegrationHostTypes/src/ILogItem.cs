/*
 * Defines one logged message run: its source, response and error text, status, start and
 * completion times, captured variables, and per-activity log entries keyed by Guid.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public interface ILogItem
    {
        Guid Id { get; set; }
        string SourceMessage { get; set; }
        string ResponseMessage { get; set; }
        string ErrorMessage { get; set; }
        LogItemStatus Status { get; set; }
        DateTime StartDate { get; set; }
        DateTime CompletedDate { get; set; }
        List<Variable> Variables { get; set; }
        Dictionary<Guid, ActivityLogItem> Activities { get; set; }
        int Instance { get; set; }
    }
}
