/*
 * Defines the lifecycle states of the MCP service and whether a setting's value was disclosed or
 * withheld.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpServiceState
    {
        Stopped = 0,
        Starting = 1,
        Listening = 2,
        Stopping = 3,
        Faulted = 4
    }

    public enum WorkflowDesignerMcpSettingDisclosureState
    {
        Disclosed = 1,
        Withheld = 2
    }
}
