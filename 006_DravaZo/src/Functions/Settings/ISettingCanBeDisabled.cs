/*
 * A settable Disabled flag and a flag marking disabling as unavailable.
 */
namespace DravaZo.Functions.Settings
{
    public interface ISettingCanBeDisabled
    {
        bool Disabled { get; set; }

        bool DisableNotAvailable { get; set; }
    }
}
