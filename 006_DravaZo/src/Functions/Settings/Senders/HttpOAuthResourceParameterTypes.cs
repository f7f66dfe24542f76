using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Lists supported resource-style OAuth request parameter names.
    /// </summary>
    public enum HttpOAuthResourceParameterTypes
    {
        /// <summary>
        /// Does not include a resource-style parameter.
        /// </summary>
        [Description("None")]
        None,

        /// <summary>
        /// Uses the audience parameter.
        /// </summary>
        [Description("Audience")]
        Audience,

        /// <summary>
        /// Uses the resource parameter.
        /// </summary>
        [Description("Resource")]
        Resource
    }
}
