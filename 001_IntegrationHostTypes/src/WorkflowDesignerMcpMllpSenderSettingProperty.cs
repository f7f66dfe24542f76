/*
 * Names the eight MLLP sender settings the designer may change, numbered one to eight, so any
 * other number is not an allowed setting.
 */
namespace IntegrationHost.Types
{
    // Allow-listed eight-field bundle. The response mode reuses the shared
    // common `Wait` / `Use` / `None` wire names. Managed drift comparison
    // and target proof are implemented through the package-local validators
    // and the shared activity-field proof generator.
    public enum WorkflowDesignerMcpMllpSenderSettingProperty
    {
        DisplayName = 1,
        Host = 2,
        Port = 3,
        UseTls = 4,
        KeepConnectionOpen = 5,
        TimeoutSeconds = 6,
        Encoding = 7,
        ResponseMode = 8
    }
}
