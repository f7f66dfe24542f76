namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Lists http methods available for the Http sender.
    /// </summary>
    public enum HttpMethods
    {
        /// <summary>
        /// POST
        /// </summary>
        POST,
        /// <summary>
        /// GET
        /// </summary>
        GET,
        /// <summary>
        /// PUT
        /// </summary>
        PUT,
        /// <summary>
        /// DELETE
        /// </summary>
        DELETE
    }
}
