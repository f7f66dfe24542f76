/*
 * Wraps a message and a function id for one activity run, and takes the activity's display name
 * from the setting with that id, which is looked up only when first needed.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using System;

namespace DravaZo;

public class ActivityInstance : IActivityInstance
{
    public ActivityInstance(IMessage message, Guid functionId) : this(message, functionId, null)
    {
    }

    internal ActivityInstance(IMessage message, Guid functionId, ISetting? setting)
    {
        Id = functionId;
        Message = message;
        this.setting = setting;
    }

    public IMessage Message { get; internal set; }
    public IMessage ResponseMessage { get; internal set; }
    public Guid Id { get; internal set; }
    public bool Filtered { get; set; }

    private ISetting? setting = null;

    /// <summary>
    /// A null result is not kept, so each call repeats the lookup until a setting is found.
    /// </summary>
    private ISetting? GetSetting()
    {
        if (setting == null)
        {
            setting = Functions.FunctionHelpers.GetSettingById(Id);
        }
        return setting;
    }

    public string Name
    {
        get
        {
            return GetSetting()?.Name ?? string.Empty;
        }
    }
}
