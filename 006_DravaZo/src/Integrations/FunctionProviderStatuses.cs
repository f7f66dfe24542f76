namespace DravaZo.Integrations
{
	/// <summary>
	/// Defines the lifecycle state of a function provider.
	/// </summary>
	public enum FunctionProviderStatuses
	{
        /// <summary>
        /// The provider is constructed but the workflow has not started
        /// </summary>
        Constructed,
        /// <summary>
        /// The provider is defined and ready
        /// </summary>
        Ready,
        /// <summary>
        /// The function is processing in this step of the workflow
        /// </summary>
        Processing,
        /// <summary>
        /// The function has completed and this is the post step of it
        /// </summary>
        Finalizing,
        /// <summary>
        /// An error occurred and we are rolling back
        /// </summary>
        RollingBack,
        /// <summary>
        /// The function was cancelled
        /// </summary>
        Canceled,
        /// <summary>
        /// The function has closed
        /// </summary>
        Closed,
        /// <summary>
        /// The function failed
        /// </summary>
        Errored
    }
}
