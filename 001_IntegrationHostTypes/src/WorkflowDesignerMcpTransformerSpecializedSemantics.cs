/*
 * Checks the payloads of Code and Custom transformer requests. Code texts are optional (omission
 * keeps the current value) but must be well-formed UTF-8 within their byte limits. A Custom
 * payload names its declaration either completely or not at all, and each parameter carries its
 * own reference and fingerprint; the parameter sources are checked by the transformer semantics.
 */
using System;
using System.Linq;
using System.Text;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpTransformerSpecializedSemantics
    {
        public const int MaximumCodeUtf8Bytes = 65536;
        public const int MaximumCommentUtf8Bytes = 2048;

        public static bool IsValid(WorkflowDesignerMcpTransformerCodeInput code) =>
            code != null && Within(code.Source, MaximumCodeUtf8Bytes) && Within(code.Comment, MaximumCommentUtf8Bytes) && Within(code.TraceCode, MaximumCodeUtf8Bytes);

        public static bool IsValid(WorkflowDesignerMcpTransformerCustomInput custom) =>
            custom != null && custom.Parameters != null &&
            (custom.DeclarationOpaqueReference == string.Empty && custom.DeclarationFingerprint == string.Empty ||
                Reference(custom.DeclarationOpaqueReference, 256) && Reference(custom.DeclarationFingerprint, 96)) &&
            custom.Parameters.All(parameter => parameter != null && Reference(parameter.ParameterOpaqueReference, 256) && Reference(parameter.ParameterFingerprint, 96)) &&
            custom.Parameters.Select(parameter => parameter.ParameterOpaqueReference).Distinct(StringComparer.Ordinal).Count() == custom.Parameters.Length;

        /// <summary>Null means omitted and passes; unpaired surrogates and the NUL character fail.</summary>
        private static bool Within(string value, int maximumBytes)
        {
            if (value == null) return true;
            if (value.IndexOf('\0') >= 0) return false;
            try { return new UTF8Encoding(false, true).GetByteCount(value) <= maximumBytes; }
            catch (EncoderFallbackException) { return false; }
        }

        private static bool Reference(string value, int max) => !string.IsNullOrWhiteSpace(value) && value.Length <= max && value == value.Trim() && !value.Any(char.IsControl);
    }
}
