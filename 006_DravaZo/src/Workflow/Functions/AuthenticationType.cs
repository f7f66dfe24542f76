namespace DravaZo.Workflow.Functions
{
    /// <summary>
    /// The type of authentication, either off completely or using Basic Authentication
    /// </summary>
    public enum AuthenticationType
    {
        /// <summary>
        /// No authentication
        /// </summary>
        None,
        /// <summary>
        /// Basic Authentication, using the login message to authenticate
        /// </summary>
        Basic,
        /// <summary>
        /// The client certificate must be provided to connect
        /// </summary>
        Certificate
    }
}
