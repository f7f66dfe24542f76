/*
 * Declares an obsolete send/receive enum and a Guid-carrying validation event delegate.
 */
using DravaZo.HL7Descriptions;
using System;
namespace DravaZo
{
    [Obsolete]
    public enum ConnectionDirection
    {
        Send,
        Receive
    }

    public delegate void DialogValidatedEventHandler(object sender, Guid id);
}
