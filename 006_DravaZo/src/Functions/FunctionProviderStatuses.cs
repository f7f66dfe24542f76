/*
 * Lifecycle states a function provider reports through its settable Status property.
 */
namespace DravaZo.Functions;

public enum FunctionProviderStatuses
{
    Constructed,
    Ready,
    Processing,
    Finalizing,
    RollingBack,
    Canceled,
    Closed,
    Errored
}
