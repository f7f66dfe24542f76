/*
 * Keeps named two-column lookup tables in memory, each backed by a CSV file with its rows and a
 * JSON file with its settings in one folder. The single instance, created lazily by Instance,
 * makes the folder and starts two FileSystemWatchers that reload a table about 100 ms after its
 * file changes. GetLookupTables scans the folder and registers every CSV, GetLookupTable loads a
 * missing one on demand, and GetValue answers lookups under each table's TableLock. AddLookupTable
 * and RemoveLookupTable write or delete files while the CSV watcher is paused, and per-file lock
 * objects keep readers and writers of one file apart.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace DravaZo.LookupTables
{
    /// <summary>
    /// Central store for loaded lookup tables and their persisted CSV/JSON definitions.
    /// </summary>
    public sealed class LookupTables
    {
        /// <summary>
        /// Keyed case-insensitively, so "Codes" and "codes" name the same table.
        /// </summary>
        private ConcurrentDictionary<string, LookupTable> LookupTablesDictionary { get; set; }
        /// <summary>
        /// volatile lets the unlocked first check in Instance see a fully published object.
        /// </summary>
        private static volatile LookupTables instance;
        /// <summary>
        /// One lock object per lower-cased file path, so two spellings of a path share a lock;
        /// entries are only ever added.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _fileLocks = new ConcurrentDictionary<string, object>();
        private string settingPath = Path.Combine(EnvironmentFunctions.TableProgramDataPath, $"Landario{Path.DirectorySeparatorChar}LookupTables");
        private FileSystemWatcher fileWatcher;
        private FileSystemWatcher jsonWatcher;

        /// <summary>
        /// The folder has to exist before SetupFileWatcher, because a FileSystemWatcher cannot be
        /// created on a missing directory.
        /// </summary>
        private LookupTables()
        {
            EnsureDirectoryExists();
            LookupTablesDictionary = new ConcurrentDictionary<string, LookupTable>(StringComparer.InvariantCultureIgnoreCase);
            SetupFileWatcher();
        }
        public static LookupTables Instance
        {
            get
            {

                // Double-checked locking: only the first callers take syncRoot, and the second
                // check stops two of them from building separate instances.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new LookupTables();
                    }
                }

                return instance;
            }
        }

        private void EnsureDirectoryExists()
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
        }

        /// <summary>
        /// Returns the lookup tables.
        /// </summary>
        /// <returns>List(Of LookupTable)</returns>
        public List<LookupTable> GetLookupTables()
        {
            // A missing folder is created and null is returned rather than an empty list, so
            // callers have to check for null.
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
                return null;

            }

            var readmePath = Path.Combine(settingPath, "README.txt");
            if (!File.Exists(readmePath))
            {
                // Written only when absent, listing the numbers behind the MissingHandlerTypes
                // values.
                File.WriteAllText(readmePath, "MissingHandlerTypes:\nReturnOriginalValue = 0\nReturnEmptyString = 1\nReturnNull = 2\nThrowError = 3\n\n");
            }

            var list = new List<LookupTable>();
            foreach (string filePath in Directory.GetFiles(settingPath, "*.csv"))
            {
                var index = filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                LookupTable lt = null;
                // The settings path is the CSV path with its last four characters, ".csv", swapped
                // for ".json": "Codes.csv" gives "Codes.json", and the table name taken below is
                // "Codes".
                var settingsFile = filePath.Substring(0, filePath.Length - 4) + ".json";
                lock (GetFileLock(filePath))
                {
                    if (File.Exists(settingsFile))
                    {
                        // Table is not read from JSON, so after deserialising it is replaced with
                        // an empty dictionary whose comparer follows CaseSensitive; the rows come
                        // from the CSV afterwards.
                        lt = Helpers.DeserializeNewtonSoftJSON<LookupTable>(settingsFile);
                        if (lt is null)
                        {
                            // A settings file that reads back as null is rewritten with defaults
                            // named after the CSV file.
                            lt = new LookupTable(filePath.Substring(index, filePath.Length - index - 4));
                            Helpers.SerializeNewtonSoftJSON(settingsFile, lt);
                        }
                        else
                        {
                            lt.Table = lt.CaseSensitive ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        }
                    }
                    else
                    {
                        lt = new LookupTable(filePath.Substring(index, filePath.Length - index - 4));
                        Helpers.SerializeNewtonSoftJSON(settingsFile, lt);
                    }
                }
                list.Add(lt);
                // Registered before loading, so the GetOrAdd in LoadLookupTable finds this same
                // object and fills its Table instead of building another.
                LookupTablesDictionary[lt.Name] = lt;

                // Load CSV data into the lookup table during initialization
                try
                {
                    // A CSV that fails to load is logged, and the table stays in the list with an
                    // empty Table.
                    LoadLookupTable(lt.Name);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, $"Error loading CSV data for {lt.Name} during initialization");
                }
            }

            return list;
        }

        private void LoadLookupTable(string lookupTableName)
        {
            // Rows are parsed into a case-sensitive temporary dictionary under the file lock, then
            // copied into the table's own Table under TableLock, so a reader in GetValue sees
            // either all the old rows or all the new ones.
            var path = GetLookupTableFilePath(lookupTableName);

            if (!File.Exists(path))
            {
                throw new Exception($"Lookup Table '{lookupTableName}' does not exist. " +
                                    $"Add it with the UI or as a two-column CSV file at {path}");
            }


            var fileLock = GetFileLock(path);
            var tempTable = new Dictionary<string, string>();

            lock (fileLock)
            {
                string[] lines = File.ReadAllLines(path);
                foreach (var line in lines)
                {
                    if (!string.IsNullOrEmpty(line))             // ignore blank rows
                    {
                        var matches = SplitCsvLine(line);
                        // Rows with a single field are dropped and fields past the second ignored;
                        // a repeated key keeps the value from its last row.
                        if (matches.Count > 1)
                        {
                            tempTable[matches[0]] = matches[1];
                        }
                    }
                }
            }

            // Thread-safe dictionary updates
            var lookupTable = LookupTablesDictionary.GetOrAdd(lookupTableName, name =>
            {
                // Try to load JSON configuration first
                var jsonConfigPath = Path.Combine(settingPath, name + ".json");
                // Reached only when the table was not yet registered, as from GetLookupTable or a
                // watcher; the JSON settings give the comparer and the missing-value behaviour,
                // otherwise defaults apply.
                if (File.Exists(jsonConfigPath))
                {
                    var config = Helpers.DeserializeNewtonSoftJSON<LookupTable>(jsonConfigPath);
                    if (config != null)
                    {
                        config.Table = config.CaseSensitive ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        return config;
                    }
                }

                // Fallback to default configuration
                return new LookupTable(name);
            });

            lock (lookupTable.TableLock)
            {
                // Ensure Table field is not null before any operations
                if (lookupTable.Table == null)
                {
                    lookupTable.Table = lookupTable.CaseSensitive ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                // Copying the case-sensitive rows into a case-insensitive Table merges keys that
                // differ only in case: rows "ab,1" and "AB,2" leave a single entry.
                lookupTable.Table.Clear();
                foreach (var kvp in tempTable)
                {
                    lookupTable.Table[kvp.Key] = kvp.Value;
                }
            }
        }
        /// <summary>
        /// Splits one CSV line on commas outside quotes. A quote opens a quoted field only when the
        /// field so far is blank, and that leading blank is dropped. A doubled quote inside stands
        /// for one quote, and text after the closing quote is kept. Example: "a,b",c gives a,b and
        /// c; "say ""hi""",x gives say "hi" and x. A line ending in a comma yields a final empty
        /// field.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"' && sb.ToString().Trim().Length == 0) { sb.Clear(); inQuotes = true; }
                else if (c == ',') { fields.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            fields.Add(sb.ToString());
            return fields;
        }

        /// <summary>
        /// Cuts the row at every double quote: even-numbered pieces lie outside quotes, so their
        /// commas become the marker character. The pieces are then joined again, each trimmed, and
        /// the row is split at the marker. Example: a,"b,c",d gives pieces a, / b,c / ,d, then a,
        /// "b,c" and d after the split, and b,c once the wrapping quotes are removed. This is why
        /// the marker may not appear in the input.
        /// </summary>
        public static string[] ParseCsvRow(string csvrow)
        {
            if (csvrow.Contains("ᖳ"))
                throw new Exception("Error: csv row may not contain the ᖳ character");

            string newdata = "";
            var parts = csvrow.Split('"');

            if (parts.Length > 1)
            {
                for (int x = 0; x <= parts.Length - 1; x++)
                {
                    // An even test on x done with decimal rounding, which rounds halves to even: x
                    // = 3 gives 1.5 → 2 → 4, not 3, so odd pieces keep their commas, while x = 2
                    // gives 1 → 2.
                    if (Math.Round(Math.Round((decimal)x / 2) * 2) == x)   // mark commas in even fields (fields outside of quotes)
                        parts[x] = parts[x].Replace(",", "ᖳ");
                    newdata += (x > 0 ? "\"" : "") + parts[x].Trim();
                }

            }
            else
                newdata = csvrow.Replace(",", "ᖳ");

            string[] rawParts = newdata.Split("ᖳ"[0]);
            for (int i = 0; i < rawParts.Length; i++)
            {
                // remove the wrapping quotations
                var p = rawParts[i].Trim();
                if (p.StartsWith("\"", StringComparison.Ordinal) && p.EndsWith("\"", StringComparison.Ordinal))
                {
                    // A field of just two quotes, or a lone quote, becomes empty.
                    rawParts[i] = p.Length > 2 ? p.Substring(1, p.Length - 2) : "";
                }
            }
            return rawParts;
        }

        private string GetLookupTableFilePath(string lookupTableName)
        {
            // The table name goes through Helpers.ReplaceInvalidFileNameChars with an empty
            // replacement before ".csv" is added, so names that come out the same share one file.
            return Path.Combine(settingPath, Helpers.ReplaceInvalidFileNameChars(lookupTableName, "") + ".csv");
        }

        private void SaveLookupTable()
        {
        }



        private object GetFileLock(string filePath)
        {
            // Lower-casing the key makes C:\A.csv and c:\a.csv one lock. Monitor locks are
            // re-entrant, so a thread holding one may take it again, as AddLookupTable does
            // through LoadLookupTable.
            return _fileLocks.GetOrAdd(filePath.ToLowerInvariant(), path => new object());
        }

        /// <summary>
        /// Returns the lookup table with the passed in name.  
        /// </summary>
        /// <param name="name">The name of the lookup table to be returned.</param>
        /// <returns></returns>
        public LookupTable GetLookupTable(string name)
        {
            // On a miss the table is loaded from its CSV. LoadLookupTable throws when that file is
            // missing and otherwise registers the table, so the second lookup normally succeeds.
            if (!LookupTablesDictionary.TryGetValue(name, out LookupTable t))
            {
                LoadLookupTable(name);
                if (!LookupTablesDictionary.TryGetValue(name, out t))
                    throw new KeyNotFoundException("Cannot find the Lookup Table '" + name + "'");
            }

            return t;
        }

        /// <summary>
        /// Use to add/edit a lookup table.  Lookup tables are stored in a .csv file.  The table must have 2 columns
        /// </summary>
        /// <param name="name"></param>
        /// <param name="table"></param>
        /// <remarks></remarks>
        public void AddLookupTable(string name, Dictionary<string, string> table)
        {
            // Rewrites the CSV from a snapshot of the dictionary and reloads it, with the CSV
            // watcher paused so this write does not also trigger OnFileChanged; the JSON settings
            // file is not written here.
            var path = GetLookupTableFilePath(name);

            bool wasWatching = false;
            if (fileWatcher != null)
            {
                wasWatching = fileWatcher.EnableRaisingEvents;
                fileWatcher.EnableRaisingEvents = false; 
            }

            try
            {
                lock (GetFileLock(path))
                {
                    int rownum = 0;
                    // The file is emptied first, so an empty dictionary leaves an empty CSV and an
                    // empty table.
                    File.WriteAllText(path, "");
                    foreach (var kvp in table.ToArray())
                    {
                        // prepCsvField quotes fields in the way SplitCsvLine undoes, so a key or
                        // value containing commas or quotes reads back unchanged in
                        // LoadLookupTable.
                        string f1 = prepCsvField(kvp.Key);
                        string f2 = prepCsvField(kvp.Value);

                        string line = f1 + "," + f2 + Environment.NewLine;
                        if (rownum == 0)
                        {
                            File.WriteAllText(path, line);
                        }
                        else
                        {
                            File.AppendAllText(path, line);
                        }
                        rownum += 1;
                    }
                    // Reloading reads back what was just written, so the in-memory table matches
                    // the file; the same file lock is taken again inside, which the re-entrant
                    // lock allows.
                    LoadLookupTable(name);
                }
            }
            finally
            {
                // The watcher is switched back on only if it was running before, and this happens
                // even when writing threw.
                if ((!(fileWatcher is null) && wasWatching))
                {
                    fileWatcher.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Doubles every quote and wraps the value in quotes when it held a quote or a comma; null
        /// becomes an empty field. Example: a,b becomes "a,b" and say "hi" becomes "say ""hi""".
        /// </summary>
        private string prepCsvField(string value)
        {
            bool escape = false;
            if (value is null)
                return "";

            if (value.Contains("\""))
            {
                value = value.Replace("\"", "\"\"");
                escape = true;
            }

            if (escape || value.Contains(","))
            {
                value = $"\"{value}\"";
            }

            return value;
        }

        /// <summary>
        /// Use to remove a lookup table.  File system is temporarily suppressed while removing..
        /// </summary>
        /// <param name="name"></param>
        /// <remarks></remarks>
        public void RemoveLookupTable(string name)
        {
            // Deletes the CSV and JSON files and drops the table from memory under the CSV's file
            // lock, with the CSV watcher paused. The JSON path is built from the name as given,
            // while the CSV path uses the cleaned name.
            var path = GetLookupTableFilePath(name);
            

            var fileLock = GetFileLock(path);
            bool wasWatching = false;
            if (fileWatcher != null)
            {
                wasWatching = fileWatcher.EnableRaisingEvents;
                fileWatcher.EnableRaisingEvents = false; 
            }

            try
            {
                lock (fileLock)
                {
                    if (File.Exists(path))
                        File.Delete(path);

                    var settingsPath = Path.Combine(settingPath, name + ".json");
                    if (File.Exists(settingsPath))
                        File.Delete(settingsPath);

                    LookupTablesDictionary.TryRemove(name, out _);
                }
            }
            finally
            {
                if ((!(fileWatcher is null) && wasWatching))
                {
                    fileWatcher.EnableRaisingEvents = true;
                }
            }
        }
        /// <summary>
        /// Looks the key up under TableLock, loading the table first if needed. A missing key is
        /// answered by the table's MissingHandlerType: with ReturnEmptyString a lookup of "X" that
        /// is not in the table returns "", while ThrowError throws naming both the table and the
        /// key. A null key makes Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        public string GetValue(string lookupTableName, string value)
        {
            var lookupTable = GetLookupTable(lookupTableName);
            
            lock (lookupTable.TableLock)
            {
                if (lookupTable.Table.TryGetValue(value, out var x))
                {
                    return x;
                }
                else
                {
                    switch (lookupTable.MissingHandlerType)
                    {
                        case MissingHandlerTypes.ReturnOriginalValue: return value;
                        case MissingHandlerTypes.ReturnEmptyString: return "";
                        case MissingHandlerTypes.ReturnNull: return null;
                        case MissingHandlerTypes.ThrowError: throw new Exception($"The lookup table '{lookupTableName}' does not contain a value for '{value}'");
                        default: throw new NotImplementedException("MissingHandlerType not implemented");
                    }
                }
            }
        }

        /// <summary>
        /// Two watchers on the same folder. CSV files are handled on change, creation, deletion and
        /// rename. JSON files are handled only on change and creation, so deleting or renaming a
        /// settings file leaves the loaded table as it is.
        /// </summary>
        private void SetupFileWatcher()
        {
            fileWatcher = new FileSystemWatcher(settingPath);
            fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            fileWatcher.EnableRaisingEvents = true;

            // Watch for changes in CSV files
            fileWatcher.Filter = "*.csv";
            fileWatcher.Changed += OnFileChanged;
            fileWatcher.Created += OnFileChanged;
            fileWatcher.Deleted += OnFileChanged;
            fileWatcher.Renamed += OnFileRenamed;

            // Also watch for JSON configuration changes
            jsonWatcher = new FileSystemWatcher(settingPath);
            jsonWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            jsonWatcher.EnableRaisingEvents = true;
            jsonWatcher.Filter = "*.json";
            jsonWatcher.Changed += OnJsonFileChanged;
            jsonWatcher.Created += OnJsonFileChanged;
        }

        /// <summary>
        /// Runs the reload on the thread pool about 100 ms later, using the file name without its
        /// extension as the table name. If the CSV is gone the table is dropped from memory. A
        /// failed reload is logged without the exception, and the old rows stay. One write can
        /// raise several Changed events, and each schedules its own reload.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Handle file change event
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>                                     // 100 ms run this code async after a quick pause
            {                                               // (We need to let the file write finish before reading) 
                var tableName = Path.GetFileNameWithoutExtension(e.FullPath);
                if (!File.Exists(e.FullPath)) { LookupTablesDictionary.TryRemove(tableName, out LookupTable _); return; }
                try { LoadLookupTable(tableName); }
                catch (Exception) { Log.Instance.Error("Error reloading lookup table " + tableName); }
                });

        }

        /// <summary>
        /// Applies an edited settings file about 100 ms later under the JSON file's lock. For a
        /// loaded table only MissingHandlerType and CaseSensitive are copied across, keeping its
        /// Name and rows. An unknown name is registered from the settings and filled from its CSV
        /// if one exists.
        /// </summary>
        private void OnJsonFileChanged(object sender, FileSystemEventArgs e)
        {
            // Handle JSON configuration file change event
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>
            {
                var jsonPath = e.FullPath;
                var tableName = Path.GetFileNameWithoutExtension(jsonPath);

                lock (GetFileLock(jsonPath))
                {
                    try
                    {
                        if (File.Exists(jsonPath))
                        {
                            var updatedConfig = Helpers.DeserializeNewtonSoftJSON<LookupTable>(jsonPath);
                            if (updatedConfig != null)
                            {
                                // Update configuration without clearing the table
                                if (LookupTablesDictionary.TryGetValue(tableName, out var existingTable))
                                {
                                    lock (existingTable.TableLock)
                                    {
                                        var oldCaseSensitive = existingTable.CaseSensitive;
                                        var preservedData = new Dictionary<string, string>(existingTable.Table);

                                        // Update properties except Table
                                        existingTable.MissingHandlerType = updatedConfig.MissingHandlerType;

                                        // Handle case sensitivity change - always trigger rebuild if it changed
                                        var caseSensitivityChanged = oldCaseSensitive != updatedConfig.CaseSensitive;
                                        // Setting CaseSensitive runs RebuildDictionary, which
                                        // takes TableLock again on this thread and rebuilds Table
                                        // with the new comparer.
                                        if (caseSensitivityChanged)
                                        {
                                            // This will automatically trigger RebuildDictionary() through the property setter
                                            existingTable.CaseSensitive = updatedConfig.CaseSensitive;
                                        }
                                    }
                                }
                                else
                                {
                                    // Create new lookup table entry
                                    updatedConfig.Table = updatedConfig.CaseSensitive ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    // Registered under the file name, not under the Name stored
                                    // inside the settings.
                                    LookupTablesDictionary[tableName] = updatedConfig;

                                    // Load CSV data if it exists
                                    var csvPath = Path.Combine(settingPath, tableName + ".csv");
                                    if (File.Exists(csvPath))
                                    {
                                        LoadLookupTable(tableName);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(ex, $"Error processing JSON settings for {tableName}");
                    }
                }
            });
        }

        /// <summary>
        /// Drops the table under the old file name and loads it under the new one; if no CSV exists
        /// for the new name, LoadLookupTable throws and the failure is logged.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            // Handle file renaming event
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ =>                                     // 100 ms run this code async after a quick pause
            {
                var newTableName = Path.GetFileNameWithoutExtension(e.FullPath);
                var oldTableName = Path.GetFileNameWithoutExtension(e.OldFullPath);

                // Remove old entry and add new one
                LookupTablesDictionary.TryRemove(oldTableName, out LookupTable _);
                try { LoadLookupTable(newTableName); }
                catch (Exception) { Log.Instance.Error("Error reloading renamed lookup table " + newTableName); }
            });

        }

        /// <summary>
        /// Static initialisers run before the class is first used, so this lock exists by the time
        /// Instance needs it.
        /// </summary>
        private static object syncRoot = new Object();
    }

    /// <summary>
    /// Name and the settings are what the JSON file holds, since Table is marked JsonIgnore and its
    /// rows come only from the CSV. TableLock guards every read and swap of Table.
    /// </summary>
    public class LookupTable
    {
        /// <summary>
        /// Tables default to case-sensitive, matching the plain Dictionary that the constructor
        /// creates.
        /// </summary>
        private bool _caseSensitive = true;
        public readonly object TableLock = new object();

        public LookupTable(string name)
        {
            Name = name;
            Table = new Dictionary<string, string>();
        }

        public bool CaseSensitive
        {
            get { return _caseSensitive; }
            set
            {
                // Rebuilding only on a real change leaves Table untouched when the same value is
                // set again.
                if (_caseSensitive != value)
                {
                    _caseSensitive = value;
                    RebuildDictionary();
                }
            }
        }
        public MissingHandlerTypes MissingHandlerType { get; set; }
        public string Name { get; set; }
        [JsonIgnore]
        public Dictionary<string, string> Table { get; set; }

        /// <summary>
        /// Copies the rows into a new dictionary with the comparer for the current setting. Turning
        /// case sensitivity off merges keys that differ only in case, so {"ab":"1","AB":"2"} ends
        /// as a single entry.
        /// </summary>
        private void RebuildDictionary()
        {
            // Simple idea to toggle between a case insensitive and sensitive dictionary
            lock (TableLock)
            {
                var old = new Dictionary<string, string>(this.Table);
                Table = _caseSensitive ? new Dictionary<string, string>() : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in old) Table[kvp.Key] = kvp.Value;
            }
        }
    }
}
