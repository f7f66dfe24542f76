/*
 * Holds the identity of the running server and derives flags and a display color from it. Role
 * drives the four Is* flags. Those flags are computed on each read, so changing Role updates them
 * at once. Tint selects the hex string that TintColor returns.
 */
using IntegrationHost.Types;
using System;

namespace DravaZo
{
    /// <summary>
    /// The server this process runs as: its role, name, instance id and tint. The host sets it at start.
    /// </summary>
    public sealed class ServerContext : IServerContext
    {
        public ServerRole Role { get; set; } = ServerRole.Development;
        public bool IsDevelopment => Role == ServerRole.Development;
        public bool IsTest => Role == ServerRole.Test;
        public bool IsStaging => Role == ServerRole.Staging;
        public bool IsProduction => Role == ServerRole.Production;
        public string Name { get; set; } = Environment.MachineName;
        public string InstanceId { get; set; } = string.Empty;
        public ServerTint Tint { get; set; } = ServerTint.Purple;

        public string TintColor
        {
            get
            {
                switch (Tint)
                {
                    case ServerTint.Blue: return "#1E88E5";
                    case ServerTint.Teal: return "#00897B";
                    case ServerTint.Green: return "#43A047";
                    case ServerTint.Gold: return "#FDD835";
                    case ServerTint.Orange: return "#FB8C00";
                    case ServerTint.Red: return "#E53935";
                    // Purple, the default Tint, has no case of its own and lands here, as does any
                    // other tint value without a case.
                    default: return "#8E24AA";
                }
            }
        }
    }
}
