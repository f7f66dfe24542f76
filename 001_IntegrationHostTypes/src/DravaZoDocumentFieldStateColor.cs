/*
 * Lists field and component highlight colours; None is zero, so a default-initialised value means
 * no explicit colour.
 */
namespace IntegrationHost.Types
{
    // Highlight colours HAPI applies to a specific field OR a specific
    // component within a field. None means "use the default validation
    // colour" — the renderer then applies the red / green / neutral chip.
    public enum DravaZoDocumentFieldStateColor
    {
        None,
        Green,
        Blue,
        Orange,
        Red,
    }
}
