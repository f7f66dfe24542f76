/*
 * Reads extension provider manifests, optionally collecting error messages into a caller-supplied
 * collection.
 */
using DravaZo.Integrations.ExtensionBridge;

namespace DravaZo.Extensions;

public interface IExtensionProviderRegistry
{
    IReadOnlyList<ExtensionProviderManifest> Read(ICollection<string>? errors);
}
