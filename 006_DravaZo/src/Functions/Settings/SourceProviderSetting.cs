/*
 * Base for source-provider settings, and it reports the "SourceProvider" connection type.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class SourceProviderSetting : Setting, ISourceProviderSetting
    {
        public override string ConnectionTypeName
        {
            get
            {
                return "SourceProvider";
            }
        }
    }
}
