
/*
 * Adds one flag that chooses whether a receiver executes its post-process.
 */
namespace DravaZo.Functions.Settings;

public interface IReceiverExecutesPostProcessSetting
{
    bool ExecutePostProcess { get; set; }
}
