/*
 * Hashes the text that identifies where a trace's input and tables came from, so a trace result
 * can name its sources without carrying them: lowercase hex of SHA-256 over the UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpTraceProvenance
    {
        public static string Digest(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
