namespace DravaZo.Integrations
{
    /// <summary>
    /// Gives the server (role, name, tint) that a workflow runs on.
    /// </summary>
    public interface IServerContextProvider
    {
        IntegrationHost.Types.IServerContext Server { get; }
    }
}
