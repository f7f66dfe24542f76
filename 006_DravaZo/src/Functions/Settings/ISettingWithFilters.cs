/*
 * Refers to one filter setting by Guid, with an unavailable flag.
 */
using System;

namespace DravaZo.Functions.Settings;

public interface ISettingWithFilters
{
    Guid Filters { get; set; }

    bool FiltersNotAvailable { get; set; }
}
