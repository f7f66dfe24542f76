/*
 * Exposes the directory where extension providers are located, as a read-only property.
 */
namespace DravaZo.Functions;

public interface IExtensionProcessEnvironment
{
    string ExtensionProviderDirectory { get; }
}
