/*
 * Detects legacy web-service receiver settings and rejects them with a dedicated exception. The
 * exception's message names the workflow and describes the supported alternative.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using System;
using System.Collections.Generic;

namespace DravaZo
{
    public sealed class UnsupportedWcfReceiverException : InvalidOperationException
    {
        public UnsupportedWcfReceiverException(string message) : base(message) { }
    }

    public static class UnsupportedWcfReceiverGuard
    {
        /// <summary>
        /// This constant is a fixed code for notifications about this condition.
        /// </summary>
        public const string NotificationUniquenessCode = "UnsupportedWcfReceiver";

        public static bool IsUnsupportedWcfReceiverSetting(ISetting setting)
        {
            return setting is IWebServiceReceiverSetting;
        }

        public static bool IsUnsupportedWcfReceiverWorkflow(IReadOnlyList<ISetting> workflowPattern)
        {
            // Only the first pattern entry is checked, because that position holds the receiver. A
            // null or empty pattern is not rejected.
            return workflowPattern != null
                && workflowPattern.Count > 0
                && IsUnsupportedWcfReceiverSetting(workflowPattern[0]);
        }

        public static void ThrowIfUnsupported(ISetting setting, string workflowName = null)
        {
            if (IsUnsupportedWcfReceiverSetting(setting))
                throw new UnsupportedWcfReceiverException(BuildMessage(workflowName));
        }

        public static void ThrowIfUnsupported(IReadOnlyList<ISetting> workflowPattern, string workflowName = null)
        {
            if (IsUnsupportedWcfReceiverWorkflow(workflowPattern))
                throw new UnsupportedWcfReceiverException(BuildMessage(workflowName));
        }

        public static string BuildMessage(string workflowName = null)
        {
            // A blank or whitespace name falls back to the generic label "This workflow".
            var workflowLabel = string.IsNullOrWhiteSpace(workflowName)
                ? "This workflow"
                : $"The workflow '{workflowName}'";

            // The paragraphs are separated by blank lines made from two Environment.NewLine
            // values.
            return workflowLabel
                + " uses the legacy WCF/Web Service Receiver, which is no longer supported in this version."
                + Environment.NewLine
                + Environment.NewLine
                + "To keep using it, leave that receiver on Integration Host 4.0, run version 4.0 alongside this version, and forward messages into the modern version using a supported receiver such as HTTP or MLLP."
                + Environment.NewLine
                + Environment.NewLine
                + "This modern version can still display the legacy workflow, but it cannot create, import, or run a WCF receiver workflow.";
        }
    }
}
