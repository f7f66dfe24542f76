namespace DravaZo.Extensions;

/// <summary>
/// An extension provider refused or failed a request; Code is the provider's error code.
/// </summary>
public sealed class ExtensionInvocationException : Exception
{
    public ExtensionInvocationException(string code, string executionState, string message) : base(message)
    {
        Code = code;
        ExecutionState = executionState;
    }

    public string Code { get; }

    public string ExecutionState { get; }
}
