namespace DravaZo.Functions.Settings;

/// <summary>
/// The credential category of a custom activity parameter.
/// </summary>
public enum CustomActivityParameterPurpose
{
    Text,
    Secret,
    ConnectionString
}
