/*
 * Holds a settable list of sender Guids.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
    public interface ISettingWithSenders
    {
        List<Guid> Senders { get; set; }
    }
}
