/*
 * Names the kinds of global variable, each with a Description attribute holding its display label.
 */
using System.ComponentModel;

namespace IntegrationHost.Types
{
    public enum GlobalVariablePurpose
    {
        [Description("Text")]
        Text,
        [Description("Secret")]
        Secret,
        [Description("Connection string")]
        ConnectionString
    }
}
