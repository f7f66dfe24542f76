/*
 * Refers to one transformer setting by Guid, with an unavailable flag.
 */
using System;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithTransformers
    {
        Guid Transformers { get; set; }
        bool TransformersNotAvailable { get; set; }
    }
}
