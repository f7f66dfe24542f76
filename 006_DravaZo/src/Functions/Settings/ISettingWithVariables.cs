/*
 * Returns a setting's variables keyed by name string.
 */
namespace DravaZo.Functions.Settings;

public interface ISettingWithVariables
{
    Dictionary<string, IVariableCreator> GetVariables();
}
