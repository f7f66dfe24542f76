namespace DravaZo.Functions.Settings;

/// <summary>
/// Editor types used for custom activity parameters that appear on a compiled workflow activity.
/// </summary>
public enum CustomActivityParameterEditorType
{
    Text,
    Combo,
    Checkbox,
    Integer
}
