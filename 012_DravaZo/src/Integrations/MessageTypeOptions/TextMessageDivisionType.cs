/*
 * Three ways text input can be divided: by line, by whole document, or by characters.
 */
namespace DravaZo.Integrations.MessageTypeOptions
{
    public enum TextMessageDivisionType
    {
        LinePerMessage,
        DocumentPerMessage,
        SplitByCharacters
    }
}
