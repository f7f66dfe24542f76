/*
 * Named variable with a sample value, a default flag and a Clone method.
 */
namespace DravaZo.Functions.Settings
{
    public interface IVariableCreator
    {
        string VariableName { get; set; }
        string SampleVariableValue { get; set; }

        bool SampleValueIsDefaultValue { get; set; }

        IVariableCreator Clone();
    }
}
