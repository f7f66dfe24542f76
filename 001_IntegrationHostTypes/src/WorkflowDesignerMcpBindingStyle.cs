/*
 * Selects how a value is bound; FollowActivity is zero, so an unset style reads as FollowActivity,
 * and the member names are the wire text.
 */
namespace IntegrationHost.Types
{
    // Client wire contract uses these names, with generic Mapping/Direct
    // represented by activity-specific design-time operations instead.
    // Client wire contract: exact PascalCase member names.
    public enum WorkflowDesignerMcpBindingStyle
    {
        FollowActivity = 0,
        Variable = 1,
        Mapping = 2,
        Direct = 3,
    }
}
