/*
 * Hosts function providers and their settings in two Guid-keyed maps and tracks which functions
 * ran for the current message. It records one errored function together with its setting and is
 * disposable.
 */
using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions;

public interface IFunctionHost : IDisposable
{
    Dictionary<Guid, IFunctionProvider> DictionaryOfFunctions { get; }
    Dictionary<Guid, ISetting> DictionaryOfSettings { get; }
    List<IFunctionProvider> FunctionsProcessedForCurrentMessage { get; }

    void Errored(IFunctionProvider erroredFunction, ISetting erroredFunctionSetting);

    IFunctionProvider ErroredFunction { get; }
    ISetting ErroredFunctionSetting { get; }
    bool hasErrored { get; }

    bool hasWorkflowStarted { get; }
    void WorkflowStarted();
}
