/*
 * Holds an ordered list of activity Guids, settable as a whole.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithActivities
    {
        List<Guid> Activities { get; set; }
    }
}
