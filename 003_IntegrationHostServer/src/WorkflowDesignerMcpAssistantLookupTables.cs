/*
 * Records, for each client, a digest of every lookup table that client wrote, taken from the live
 * table at the moment of the write. Later it checks a staged pattern's Lookup references by
 * reading those tables again. Record and Uncovered share one digest function, so a reference
 * passes only while the table still hashes as it did when it was recorded. All state is one map
 * from client to a name-to-digest map, guarded by a single lock. Forget clears one client's
 * entries.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server
    {
    /// <summary>
    /// Remembers, per designer client, the <em>content</em> of each lookup table the assistant wrote, and tells the guard
    /// which of the staged pattern's <c>Lookup</c> references have nothing fresh standing behind them for this client.
    /// </summary>
    /// <remarks>
    /// Entries are keyed by content rather than flagged: each recorded name carries a digest of the table as it stood when
    /// it was recorded, and a reference counts as covered only while the stored table still produces that digest. A probe
    /// failure never looks like a match (see <see cref="ReadDigest"/>).
    /// </remarks>
    internal sealed class WorkflowDesignerMcpAssistantLookupTables
        {
        /// <summary>
        /// The prefix put in front of each table name in the list <see cref="Uncovered"/> returns.
        /// </summary>
        internal const string LabelPrefix = "Lookup table ";

        // Bounding the record per client: a name missing from here is treated as uncovered, so the cap can withhold
        // exemptions but never grant one.
        private const int MaxRecorded = 512;

        private readonly System.Func<string, string> readDigest;
        private readonly object gate = new object();
        /// <summary>
        /// Client ids are compared ordinally. The inner maps built in Record ignore case, so
        /// "Codes" and "codes" share one entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> written
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(System.StringComparer.Ordinal);

        /// <summary>
        /// <paramref name="readDigest"/> returns the stored table's digest, or <c>null</c> when no readable table exists.
        /// A <c>null</c> digest is never recorded, so the comparison "probe equals recorded" can never hold because both
        /// sides are null.
        /// </summary>
        internal WorkflowDesignerMcpAssistantLookupTables(System.Func<string, string> readDigest = null)
        {
            // With no probe supplied, digests come from the static ReadDigest, which reads the
            // process-wide lookup table store.
            this.readDigest = readDigest ?? ReadDigest;
        }

        internal static WorkflowDesignerMcpAssistantLookupTables Shared { get; } = new WorkflowDesignerMcpAssistantLookupTables();

        internal void Record(string clientId, string name)
        {
            // Blank ids or names record nothing, so such a name stays uncovered for this client.
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            // The probe runs before taking gate, so reading a table and taking its own lock never
            // happens while gate is held.
            string digest = readDigest(name);
            lock (gate)
            {
                if (!written.TryGetValue(clientId, out System.Collections.Generic.Dictionary<string, string> byName))
                {
                    // The client's map is created even when the probe failed, so the client can
                    // end up with an empty map.
                    written[clientId] = byName = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                }

                if (digest == null)
                {
                    // An unprovable name must drop out rather than keep its earlier content.
                    byName.Remove(name);
                }
                else if (byName.Count < MaxRecorded || byName.ContainsKey(name))
                {
                    // Once 512 names are held, only names already present are refreshed; a new
                    // name is skipped and counts as uncovered.
                    byName[name] = digest;
                }
            }
        }

        /// <summary>
        /// Drops everything recorded for <paramref name="clientId"/>.
        /// </summary>
        internal void Forget(string clientId)
        {
            if (clientId == null)
            {
                return;
            }

            lock (gate)
            {
                written.Remove(clientId);
            }
        }

        /// <summary>
        /// Returns every lookup table this client has no current evidence of writing, each prefixed with
        /// <see cref="LabelPrefix"/> and capped at 32 entries. A probe failure, or a name the record holds no write for,
        /// is reported as uncovered rather than as a pass.
        /// </summary>
        internal string[] Uncovered(string clientId, JObject document)
        {
            System.Collections.Generic.Dictionary<string, string> coverage;
            // References are gathered before taking the lock. A pattern with none returns at once
            // without reading the record.
            string[] tables = ReferencedTables(document);
            if (tables.Length == 0)
            {
                return System.Array.Empty<string>();
            }

            lock (gate)
            {
                // The client's map is copied under the lock, so the probes below run outside gate
                // while a concurrent Record or Forget changes only the shared map.
                coverage = clientId != null && written.TryGetValue(clientId, out System.Collections.Generic.Dictionary<string, string> byName)
                    ? new System.Collections.Generic.Dictionary<string, string>(byName, System.StringComparer.OrdinalIgnoreCase)
                    : null;
            }

            // A name passes only if the copy holds it and a fresh probe returns the same digest.
            // For example, if "Codes" was recorded as d1 and a later change makes the probe return
            // d2, the result includes "Lookup table Codes". The 32 cap applies after filtering.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(tables, name => coverage == null
                        || !coverage.TryGetValue(name, out string digest)
                        || !string.Equals(digest, readDigest(name), System.StringComparison.Ordinal)),
                    name => LabelPrefix + name),
                32));
        }

        /// <summary>
        /// Every table named by a <c>Lookup</c> property in the pattern's <c>WorkflowPattern</c> tree, trimmed,
        /// deduplicated case-insensitively and capped at 64 entries.
        /// </summary>
        internal static string[] ReferencedTables(JObject document)
        {
            // A missing or non-array WorkflowPattern means no references.
            if (!(document?["WorkflowPattern"] is JArray tree))
            {
                return System.Array.Empty<string>();
            }

            // Descendants reaches every nesting level. Non-string or blank Lookup values are
            // skipped, Distinct keeps the first spelling it sees, and the 64 cap applies after
            // deduplication.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(
                System.Linq.Enumerable.Distinct(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.OfType<JProperty>(tree.Descendants()),
                            property => property.Name == "Lookup" && property.Value.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)property.Value)),
                        property => ((string)property.Value).Trim()),
                    System.StringComparer.OrdinalIgnoreCase),
                64));
        }

        private static string ReadDigest(string name)
        {
            try
            {
                DravaZo.LookupTables.LookupTable table = DravaZo.LookupTables.LookupTables.Instance.GetLookupTable(name);
                if (table == null)
                {
                    return null;
                }

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                lock (table.TableLock)
                {
                    // The case-sensitivity flag and the missing-handler type are hashed along with
                    // the entries, so changing either one alone makes an earlier record stale.
                    builder.Append(table.CaseSensitive ? "1" : "0").Append('\n')
                           .Append((int)table.MissingHandlerType).Append('\n');
                    // Sorting keys ordinally makes the text independent of the dictionary's
                    // enumeration order.
                    foreach (System.Collections.Generic.KeyValuePair<string, string> entry in System.Linq.Enumerable.OrderBy(table.Table,
                        item => item.Key, System.StringComparer.Ordinal))
                    {
                        // Length prefixes keep the encoding unambiguous. Key "ab" with value "c"
                        // gives "2:ab1:c", and a null value writes "-1:", which differs from an
                        // empty value's "0:".
                        builder.Append(entry.Key.Length).Append(':').Append(entry.Key)
                               .Append(entry.Value?.Length ?? -1).Append(':').Append(entry.Value).Append('\n');
                    }
                }

                return IntegrationHost.Types.WorkflowDesignerMcpTraceProvenance.Digest(builder.ToString());
            }
            catch (System.Exception)
            {
                // Any exception becomes null. Record then drops the name, and Uncovered reports it
                // as uncovered.
                return null;
            }
        }
        }
    }
