/*
 * The host's general settings: its instance name and its colour tint, kept as shared settings
 * (InstanceName, ServerTint) and applied to the server context the workflows read
 * (SystemSettings.ServerContext). Start applies them and loads the global variables the host's
 * workflows use.
 */
using DravaZo;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

public sealed partial class WorkflowHost
{
    /// <summary>The chosen tint; null when none has been chosen.</summary>
    public ServerTint? Tint => Enum.TryParse<ServerTint>(SharedSettings.GetSetting("ServerTint"), out var tint) && Enum.IsDefined(tint) ? tint : null;

    /// <summary>Stores the name and returns the name as stored.</summary>
    public string SetInstanceName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Enter a server name.");
        SharedSettings.SetSetting("InstanceName", name.Trim());
        ApplyServerContext();
        return InstanceName;
    }

    public ServerTint? SetTint(ServerTint tint)
    {
        if (!Enum.IsDefined(tint))
            throw new ArgumentException("The tint is not valid.");
        SharedSettings.SetSetting("ServerTint", tint.ToString());
        ApplyServerContext();
        return Tint;
    }

    private void LoadSettings()
    {
        ApplyServerContext();
        DravaZo.GlobalVariables.GlobalVariables.Instance.Host();
    }

    private void ApplyServerContext()
    {
        if (SystemSettings.Instance.ServerContext is ServerContext context)
        {
            context.Name = InstanceName;
            context.Tint = Tint ?? ServerTint.Purple;
        }
    }
}
