/*
 * A lazily created singleton holds two case-insensitive concurrent maps: parsed tables keyed by
 * the normalised name, and row cursors keyed by name and workflow id. Every public call first
 * resolves its table through GetTable, which takes the file from the first root that has it and
 * parses it again only when the path or the write time differs from the cached copy. Cursors are
 * kept apart from tables and are reduced modulo the row count when read or advanced, so a file
 * that shrank still yields a row. HL7 tables are built once and then reused.
 */
using DravaZo.Functions;
using DravaZo.HL7Descriptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DravaZo.DataTables
{
    /// <summary>
    /// Tables of sample data for workflows (${DataTable:Person.GivenName}): CSV files whose first line names the
    /// fields and whose first field is the row key, found as &lt;name&gt;.csv (HL7\0005 is HL7/0005.csv) under
    /// &lt;TableProgramDataPath&gt;/Landario/DataTables, else under the DataTables folder shipped beside the program.
    /// A name HL7\nnnn without a file gives the values of HL7 table nnnn (fields Value and Description).
    /// Each workflow has its own current row in each table; files are re-read when they change.
    /// </summary>
    public sealed class DataTables
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the constructor once, on first use, even under
        /// concurrent access.
        /// </summary>
        private static readonly Lazy<DataTables> instance = new Lazy<DataTables>(() => new DataTables());
        /// <summary>
        /// The key is the trimmed name with backslashes turned into slashes, so "HL7\0005" and
        /// "hl7/0005" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, Table> tables = new ConcurrentDictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key is "name|workflowId"; the value is a row index that may exceed a table's current row
        /// count, so readers take it modulo that count.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> currentRows = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private DataTables()
        {
        }

        public static DataTables Instance => instance.Value;

        /// <summary>
        /// FilePath is null for a table built from an HL7 description; FilePath and
        /// LastWriteTimeUtc together tell GetTable whether a cached copy is still current.
        /// </summary>
        private class Table
        {
            public string FilePath;
            public DateTime LastWriteTimeUtc;
            public List<string> FieldNames = new List<string>();
            public List<List<string>> Rows = new List<List<string>>();
        }

        /// <summary>
        /// Order matters: a file under the program-data root hides one of the same name in the
        /// shipped folder.
        /// </summary>
        private static IEnumerable<string> Roots()
        {
            yield return Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "DataTables");
            yield return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DataTables"));
        }

        private Table GetTable(string dataTableName)
        {
            // Normalises the same way as CursorKey; names such as "a//b", "./x" or "../x" are
            // rejected because every segment must be a real name.
            string relativePath = (dataTableName ?? "").Trim().Replace('\\', '/');
            if (relativePath == "" || relativePath.Split('/').Any(p => p == "" || p == "." || p == ".."))
                throw new ArgumentException("'" + dataTableName + "' is not a data table name.");
            string filePath = Roots().Select(root => Path.Combine(root, relativePath + ".csv")).FirstOrDefault(File.Exists);
            if (filePath == null)
            {
                // A cached entry with no file is an HL7 table and is reused; one that came from a
                // file now deleted is replaced by the HL7 lookup or fails.
                if (tables.TryGetValue(relativePath, out var cached) && cached.FilePath == null)
                    return cached;
                // The throw runs before the assignment, so nothing is cached when neither a file
                // nor an HL7 table exists.
                return tables[relativePath] = GetHL7Table(relativePath)
                    ?? throw new KeyNotFoundException("The data table '" + dataTableName + "' was not found in " + string.Join(" or ", Roots()) + ".");
            }
            var lastWrite = File.GetLastWriteTimeUtc(filePath);
            // Reparses when the file moved, for example a program-data copy now hiding the shipped
            // one, or when its write time changed; under contention ConcurrentDictionary may call
            // a factory more than once but stores one result.
            return tables.AddOrUpdate(relativePath, name => ReadTable(filePath, lastWrite),
                (name, table) => table.FilePath == filePath && table.LastWriteTimeUtc == lastWrite ? table : ReadTable(filePath, lastWrite));
        }

        private static Table GetHL7Table(string name)
        {
            if (!name.StartsWith("HL7/", StringComparison.OrdinalIgnoreCase))
                return null;
            // For "HL7/0005" the table id passed on is "0005", looked up in the default version's
            // descriptions.
            var hl7Table = DescriptionManager.GetDescriptionManager(DescriptionManager.DefaultVersion).GetDataTable(name.Substring(4));
            if (hl7Table == null)
                return null;
            var table = new Table { FieldNames = { "Value", "Description" } };
            table.Rows.AddRange(hl7Table.Items.Values.Select(i => new List<string> { i.Value, i.Description }));
            return table;
        }

        private static Table ReadTable(string filePath, DateTime lastWrite)
        {
            // The reader falls back to UTF-8 unless the file starts with a byte order mark that
            // names another encoding.
            var table = new Table { FilePath = filePath, LastWriteTimeUtc = lastWrite };
            using (var reader = new StreamReader(filePath, Encoding.UTF8, true))
            {
                while (ReadCsvRecord(reader) is List<string> record)
                {
                    // A blank line reads as one empty field and is skipped, and so is a line
                    // holding only "".
                    if (record.Count == 1 && record[0] == "")
                        continue;
                    // The first non-blank record is the header; header names are trimmed, data
                    // fields are kept as read, and a row may have more or fewer fields than the
                    // header.
                    if (table.FieldNames.Count == 0)
                        table.FieldNames = record.Select(f => f.Trim()).ToList();
                    else
                        table.Rows.Add(record);
                }
            }
            return table;
        }

        /// <summary>One CSV record: comma separated, fields in double quotes may hold commas, quotes ("") and line breaks.</summary>
        private static List<string> ReadCsvRecord(TextReader reader)
        {
            // Null only at end of stream; an empty line still gives one empty field.
            if (reader.Peek() < 0)
                return null;
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            int c;
            while ((c = reader.Read()) >= 0)
            {
                if (quoted)
                {
                    // Inside quotes a doubled quote is one literal quote and a single quote closes
                    // the quoting; line breaks and commas are kept. Quotes may also open
                    // mid-field: ab"c,d"e reads as the one field abc,de.
                    if (c == '"' && reader.Peek() == '"') { field.Append('"'); reader.Read(); }
                    else if (c == '"') quoted = false;
                    else field.Append((char)c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one line end; a lone CR or LF also ends the record.
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    break;
                }
                else field.Append((char)c);
            }
            // The last field is always added, so "a," gives ["a", ""] and every record has at
            // least one field, which row[0] relies on.
            fields.Add(field.ToString());
            return fields;
        }

        private string CursorKey(string dataTableName, Guid workflowId)
        {
            return (dataTableName ?? "").Trim().Replace('\\', '/') + "|" + workflowId;
        }

        private List<string> CurrentRow(Table table, string dataTableName, Guid workflowId)
        {
            if (table.Rows.Count == 0)
                return null;
            // A workflow's first read stores cursor 0; with 5 rows, a stored cursor of 7 reads row
            // 2.
            int row = currentRows.GetOrAdd(CursorKey(dataTableName, workflowId), 0);
            return table.Rows[row % table.Rows.Count];
        }

        /// <summary>A field of the workflow's current row, by field name (or, failing that, by 1-based position).</summary>
        public string GetField(string dataTableName, Guid workflowId, string fieldName)
        {
            var table = GetTable(dataTableName);
            // Matching by name wins: a header actually named "2" is found before position 2 is
            // tried.
            int index = table.FieldNames.FindIndex(f => string.Equals(f, fieldName?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0 && int.TryParse(fieldName, out int position) && position > 0 && position <= table.FieldNames.Count)
                index = position - 1;
            if (index < 0)
                throw new KeyNotFoundException("The data table '" + dataTableName + "' has no field '" + fieldName + "'. Its fields are " + string.Join(", ", table.FieldNames) + ".");
            var row = CurrentRow(table, dataTableName, workflowId);
            // A row shorter than the header gives "" for its missing fields.
            return row == null ? "" : index < row.Count ? row[index] : "";
        }

        /// <summary>The key (first field) of the workflow's current row.</summary>
        public string GetCurrentValue(string dataTableName, Guid workflowId)
        {
            var row = CurrentRow(GetTable(dataTableName), dataTableName, workflowId);
            return row == null ? "" : row[0];
        }

        public string GetRandomValue(string dataTableName)
        {
            var table = GetTable(dataTableName);
            // Picks any row's key without moving the workflow's cursor.
            return table.Rows.Count == 0 ? "" : table.Rows[Random.Shared.Next(table.Rows.Count)][0];
        }

        /// <summary>Makes the row whose key equals key the workflow's current row.</summary>
        public void MoveToRow(string dataTableName, Guid workflowId, string key)
        {
            var table = GetTable(dataTableName);
            // Keys are compared case-insensitively and the first matching row wins when keys
            // repeat.
            int row = table.Rows.FindIndex(r => string.Equals(r[0], key, StringComparison.OrdinalIgnoreCase));
            if (row < 0)
                throw new KeyNotFoundException("The data table '" + dataTableName + "' has no row '" + key + "'.");
            currentRows[CursorKey(dataTableName, workflowId)] = row;
        }

        /// <summary>Moves the workflow to the next row, back to the first after the last.</summary>
        public void MoveToNextRow(string dataTableName, Guid workflowId)
        {
            int count = GetTable(dataTableName).Rows.Count;
            if (count > 0)
                currentRows.AddOrUpdate(CursorKey(dataTableName, workflowId), 1 % count, (key, row) => (row + 1) % count);
        }

        public void MoveToRandomRow(string dataTableName, Guid workflowId)
        {
            int count = GetTable(dataTableName).Rows.Count;
            if (count > 0)
                currentRows[CursorKey(dataTableName, workflowId)] = Random.Shared.Next(count);
        }

        public List<string> GetFieldNames(string dataTableName)
        {
            // A copy, so callers cannot alter the cached header list.
            return GetTable(dataTableName).FieldNames.ToList();
        }

        public int GetRowCount(string dataTableName)
        {
            return GetTable(dataTableName).Rows.Count;
        }

        public bool ContainsRow(string dataTableName, string key)
        {
            return GetTable(dataTableName).Rows.Any(r => string.Equals(r[0], key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
