/*
 * Setting dialog that also exposes a settable transformers Guid.
 */
namespace DravaZo
{
    public interface ISettingDialogContainsTransformers : ISettingDialog
    {
        System.Guid Transformers { get; set;}
    }
}
