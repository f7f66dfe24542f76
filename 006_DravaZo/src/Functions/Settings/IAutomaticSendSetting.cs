/*
 * Setting with a TimeSpan delay and flags controlling how automatic sends move and loop.
 */
using System;

namespace DravaZo.Functions.Settings;

public interface IAutomaticSendSetting : ISetting
{
    TimeSpan Delay { get; set; }

    bool MoveStatic { get; set; }

    bool MoveNext { get; set; }
    bool InfinateLoop { get; set; }
}
