/*
 * Named connection with read-only details and type name and a settable direction.
 */
using DravaZo.Functions.Settings;

namespace DravaZo;

public interface IConnectionSetting
{
    public string Name { get; set; }

    public string Details { get; }

    string ConnectionTypeName { get; }

    ConnectionDirection ConnectionDirection { get; set; }
}
