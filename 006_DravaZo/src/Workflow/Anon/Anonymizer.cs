/*
 * Replaces patient-identifying values in HL7 messages, either with generated data or with ${...}
 * variable text that a WorkflowInstance resolves. A single lazily built instance loads its rule
 * list from settings, from an embedded resource, or from a scan of the message types in the
 * description data tables, and groups the rules by three-letter segment header. The private
 * Anonymize walks every segment and every field repetition, applies the rules whose path matches,
 * and reports whether anything changed. The public overloads that take explicit paths use
 * per-field heuristics (table lookups, date shifting, random digits, filler words, x masks) only
 * when no rule applied at all. All variable text is resolved through one shared workflow instance.
 */
using DravaZo.HL7Descriptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DravaZo.Workflow.Anon
{
    public sealed class Anonymizer
    {
        /// <summary>
        /// Volatile so a thread that sees a non-null reference also sees the fully built object
        /// assigned at the end of the locked block.
        /// </summary>
        private static volatile Anonymizer instance;
        private static readonly object syncRoot = new Object();
        /// <summary>
        /// Every ${...} text in this class is resolved through this one instance, created once
        /// inside Instance with a fresh Guid and the number 1.
        /// </summary>
        WorkflowInstance workflowInstance;

        /// <summary>
        /// Private so the only way to get an object is through Instance, which also fills
        /// Replacements and workflowInstance.
        /// </summary>
        private Anonymizer()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer null test avoids the lock once the object exists, and
        /// the inner test stops a second thread that waited on the lock from building another copy.
        /// </summary>
        public static Anonymizer Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance != null)
                        {
                            return instance;
                        }
                        Anonymizer newInstance = new Anonymizer();
                        newInstance.Replacements = new Dictionary<string, List<Replacement>>();
                        newInstance.workflowInstance = new WorkflowInstance(Guid.NewGuid(), 1);
                        List<Replacement> replacementList = new List<Replacement>();
                        string configureReplacements = SharedSettings.AnonymizerReplacements;
                        // The setting value "build" (any case) regenerates the rules from the
                        // description tables and then overwrites the setting with the generated
                        // text, so later runs take the plain parsing branch instead of rebuilding.
                        if (string.Equals(configureReplacements, "build", StringComparison.OrdinalIgnoreCase))
                        {
                            replacementList = CreateDefaultReplacements();
                            // Stored in the same one-rule-per-line, tab-separated form that
                            // Replacement(string) parses, so the text round-trips.
                            SharedSettings.AnonymizerReplacements = string.Join(Environment.NewLine, replacementList.Select(p => p.ToString()));
                        }
                        else if (string.IsNullOrEmpty(configureReplacements))
                        {
                            // An empty or null setting falls back to the embedded default list and
                            // saves it to the setting, so the user sees and can edit the defaults.
                            configureReplacements = LoadEmbeddedDefaultReplacements();
                            SharedSettings.AnonymizerReplacements = configureReplacements;
                            // RemoveEmptyEntries skips blank lines, so a trailing newline does not
                            // produce an extra rule.
                            string[] templates = configureReplacements.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string st in templates)
                            {
                                replacementList.Add(new Replacement(st));
                            }
                        }
                        else
                        {
                            string[] templates = configureReplacements.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string st in templates)
                            {
                                replacementList.Add(new Replacement(st));
                            }

                        }
                        // Groups the flat list by the first three characters of each path, the key
                        // the private Anonymize looks up by segment header.
                        newInstance.Replacements = LoadReplacements(replacementList);
                        // Assigned only after every field is set, so readers outside the lock
                        // never get a partly configured object.
                        instance = newInstance;

                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Returns the whole embedded resource as one string; Instance splits it on
        /// Environment.NewLine into one rule per line.
        /// </summary>
        private static string LoadEmbeddedDefaultReplacements()
        {
            using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("DravaZo.Workflow.Anon.AnonymizerReplacements.txt");
            using StreamReader reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Builds a per-message rule list from the message's own description manager, unlike the
        /// configured list built once in Instance. The values are variable templates, so
        /// AddTemplateFields can write them into the message unresolved.
        /// </summary>
        public List<Replacement> GetReplacements(Message message)
        {
            List<Replacement> allReplacements = new List<Replacement>();
            ReplacementScanResults replacementScanResults = new ReplacementScanResults();

            GetReplacementsFromDescriptionManager(replacementScanResults, message);

            // MSH-7 and MSH-10 get the current time and the workflow instance id; these rules
            // appear only in the per-message list and not in the built defaults.
            allReplacements.Add(new Replacement() { Path = "MSH-7", Value = "${CurrentDateTime:yyyyMMddHHmmss}", Always = false });
            allReplacements.Add(new Replacement() { Path = "MSH-10", Value = "${WorkflowInstanceId}", Always = false });

            // The fixed PID rules go in before the type-based ones, and the type-based helpers
            // skip PID-5, PID-11 and PID-13 so those paths keep their Person-based values.
            AddDefaultPidReplacements(allReplacements);
            AddXpnReplacements(allReplacements, replacementScanResults);
            AddXcnReplacements(allReplacements, replacementScanResults);
            AddXadReplacements(allReplacements, replacementScanResults);
            AddXtnReplacements(allReplacements, replacementScanResults);
            // Only this per-message path adds the coded-table rules; CreateDefaultReplacements
            // adds the MSH-8 stamp and the birthday, gender and race rules instead.
            AddHL7DataTableReplacements(allReplacements, replacementScanResults);

            return allReplacements;
        }
        /// <summary>
        /// Runs once when the setting is "build": it scans every combination of message type, event
        /// and version through GetAllAnonymizableFields, then turns the collected paths into rules.
        /// </summary>
        private static List<Replacement> CreateDefaultReplacements()
        {
            List<Replacement> allReplacements = new List<Replacement>();
            ReplacementScanResults replacementScanResults = new ReplacementScanResults();

            GetAllAnonymizableFields(replacementScanResults);
            AddAnonOnlyReplacements(allReplacements);
            AddDefaultPidReplacements(allReplacements);
            AddXpnReplacements(allReplacements, replacementScanResults);
            AddXcnReplacements(allReplacements, replacementScanResults);
            AddXadReplacements(allReplacements, replacementScanResults);
            AddXtnReplacements(allReplacements, replacementScanResults);

            foreach (string name in replacementScanResults.allBirthdays)
            {
                // PID-7, PID-8 and PID-10 are already covered by AddDefaultPidReplacements, so
                // they are skipped here to avoid a second rule on the same field.
                if (name != "PID-7")
                {
                    allReplacements.Add(new Replacement() { Path = name, Value = "${DataTable:Person.DOB:yyyyMMdd}", Always = false });
                }
            }
            foreach (string name in replacementScanResults.allGenders)
            {
                if (name != "PID-8")
                {
                    allReplacements.Add(new Replacement() { Path = name, Value = "${DataTable:Person.Gender}" });
                }
            }
            foreach (string name in replacementScanResults.allRaces)
            {
                if (name != "PID-10")
                {
                    // Verbatim string, so the backslash stays literal; it is the same variable
                    // text used for PID-10 in the PID defaults.
                    allReplacements.Add(new Replacement() { Path = name, Value = @"${DataTable:HL7\0005?}" });
                }
            }
            return allReplacements;

        }

        /// <summary>
        /// For each address-typed path other than PID-11, components 1 to 6 get Address values;
        /// PID-11 already has those from the PID defaults. Components 8 and 9 are blanked for every
        /// address path, PID-11 included.
        /// </summary>
        private static void AddXadReplacements(List<Replacement> allReplacements, ReplacementScanResults replacementScanResults)
        {
            foreach (string name in replacementScanResults.allXAD)
            {
                if (name != "PID-11")
                {
                    allReplacements.Add(new Replacement() { Path = name + ".1", Value = "${DataTable:Address.Address1}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".2", Value = "${DataTable:Address.Address2}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".3", Value = "${DataTable:Address.City}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".4", Value = "${DataTable:Address.State}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".5", Value = "${DataTable:Address.Zip}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".6", Value = "${DataTable:Address.Country}", Always = false });
                }

                // An empty Value with Always false only overwrites components that already hold
                // text; empty or "" components stay as they are.
                allReplacements.Add(new Replacement() { Path = name + ".8", Value = "", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".9", Value = "", Always = false });

            }
        }

        /// <summary>
        /// Components 1 and 4 are filled only for paths other than PID-13, whose equivalents come
        /// from the PID defaults; components 5 to 9 are set for every XTN path, with component 9
        /// masked to a fixed "xxxxxx".
        /// </summary>
        private static void AddXtnReplacements(List<Replacement> allReplacements, ReplacementScanResults replacementScanResults)
        {
            foreach (string name in replacementScanResults.allXTN)
            {
                if (name != "PID-13")
                {
                    allReplacements.Add(new Replacement() { Path = name + ".1", Value = "${DataTable:Phone>.Phone}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".4", Value = "${DataTable:Name>.GivenName:LowerCase}.${DataTable:Person.FamilyName:LowerCase}@fakeemail.com", Always = false });


                }

                allReplacements.Add(new Replacement() { Path = name + ".5", Value = "${DataTable:Phone.CountryCode}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".6", Value = "${DataTable:Phone.3}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".7", Value = "${DataTable:Phone.Phone}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".8", Value = "${DataTable:Phone.3}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".9", Value = "xxxxxx", Always = false });
            }

        }

        /// <summary>
        /// Unlike the other helpers there is no PID exclusion, and component 1 of each XCN path is
        /// left untouched; only components 2 to 4 get Name values.
        /// </summary>
        private static void AddXcnReplacements(List<Replacement> allReplacements, ReplacementScanResults replacementScanResults)
        {
            foreach (string name in replacementScanResults.allXCN)
            {
                allReplacements.Add(new Replacement() { Path = name + ".2", Value = "${DataTable:Name>.FamilyName}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".3", Value = "${DataTable:Name.GivenName}", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".4", Value = "${DataTable:Name.MiddleName}", Always = false });
            }
        }

        /// <summary>
        /// Family name is written at subcomponent .1.1 rather than at component 1. Components 4 and
        /// 6 are blanked for every name path, PID-5 included, while 1, 2, 3 and 5 skip PID-5
        /// because the PID defaults fill them from Person.
        /// </summary>
        private static void AddXpnReplacements(List<Replacement> allReplacements, ReplacementScanResults replacementScanResults)
        {
            foreach (string name in replacementScanResults.allXPN)
            {
                if (name != "PID-5")
                {
                    allReplacements.Add(new Replacement() { Path = name + ".1.1", Value = "${DataTable:Name>.FamilyName}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".2", Value = "${DataTable:Name.GivenName}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".3", Value = "${DataTable:Name.MiddleName}", Always = false });
                    allReplacements.Add(new Replacement() { Path = name + ".5", Value = "${DataTable:Name.Title}", Always = false });
                }
                allReplacements.Add(new Replacement() { Path = name + ".4", Value = "", Always = false });
                allReplacements.Add(new Replacement() { Path = name + ".6", Value = "", Always = false });
            }
        }

        /// <summary>
        /// Every scanned coded field except PID-8 and PID-10 gets a lookup in its own table: a
        /// stored id T produces the text ${DataTable:HL7\T?}.
        /// </summary>
        private static void AddHL7DataTableReplacements(List<Replacement> allReplacements, ReplacementScanResults replacementScanResults)
        {
            foreach (KeyValuePair<string, string> keyValue in replacementScanResults.allDataTables)
            {
                if (keyValue.Key != "PID-8" && keyValue.Key != "PID-10")
                {
                    allReplacements.Add(new Replacement() { Path = keyValue.Key, Value = "${DataTable:HL7\\" + keyValue.Value + "?}", Always = false });
                }
            }
        }

        /// <summary>
        /// Fixed rules for PID, NK1, GT1, IN1, IN2 and IVC fields addressed by exact path. They are
        /// added both to the built defaults and to each per-message list, ahead of the scanned
        /// rules.
        /// </summary>
        private static void AddDefaultPidReplacements(List<Replacement> allReplacements)
        {
            allReplacements.Add(new Replacement() { Path = "PID-2.1", Value = "${DataTable:Person.ID}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-3.1", Value = "${DataTable:Person.ID}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-5.2", Value = "${DataTable:Person.GivenName}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-5.1.1", Value = "${DataTable:Person.FamilyName}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-5.3", Value = "${DataTable:Person.MiddleName}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-5.5", Value = "${DataTable:Person.Title}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-7.1", Value = "${DataTable:Person.DOB:yyyyMMdd}", Always = false });
            // Always is omitted here and defaults to false, so an empty gender field is left empty
            // like the other fields.
            allReplacements.Add(new Replacement() { Path = "PID-8", Value = "${DataTable:Person.Gender}" });
            allReplacements.Add(new Replacement() { Path = "PID-10", Value = @"${DataTable:HL7\0005?}" });
            allReplacements.Add(new Replacement() { Path = "PID-11.1", Value = "${DataTable:Address.Address1}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-11.2", Value = "${DataTable:Address.Address2}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-11.3", Value = "${DataTable:Address.City}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-11.4", Value = "${DataTable:Address.State}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-11.5", Value = "${DataTable:Address.Zip}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-11.6", Value = "${DataTable:Address.Country}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-13.1", Value = "${DataTable:Phone.Phone}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-13.4", Value = "${DataTable:Person.GivenName:LowerCase}.${DataTable:Person.FamilyName:LowerCase}@fakegmail.com", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-19", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-20", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-21", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-23", Value = "${DataTable:City.City}", Always = false });
            allReplacements.Add(new Replacement() { Path = "PID-29", Value = "${CurrentDateTime:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "NK1-12", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "NK1-16", Value = "${DataTable:Person.DOB:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "NK1-37", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "NK1-38", Value = "${DataTable:City.City}", Always = false });
            allReplacements.Add(new Replacement() { Path = "GT1-8", Value = "${DataTable:Person.DOB:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "GT1-12", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "GT1-24", Value = "${CurrentDateTime:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "GT1-56", Value = "${DataTable:City.City}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN1-18", Value = "${DataTable:Person.DOB:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN1-49", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN1-52", Value = "${DataTable:City.City}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN2-2", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN2-6", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN2-8", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN2-10", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IN2-17", Value = "${CurrentDateTime:yyyyMMdd}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IVC-27", Value = "${DataTable:Person.NationalId}", Always = false });
            allReplacements.Add(new Replacement() { Path = "IVC-30", Value = "${DataTable:Person.NationalId}", Always = false });
        }

        /// <summary>
        /// The only rule with Always true: MSH-8 is stamped even when it is empty, so an anonymized
        /// message carries this marker. It is added only to the list built from the "build"
        /// setting.
        /// </summary>
        private static void AddAnonOnlyReplacements(List<Replacement> allReplacements)
        {
            allReplacements.Add(new Replacement() { Path = "MSH-8", Value = "DravaZoAnon", Always = true });
        }

        /// <summary>
        /// The first Message is created empty only to reach its description tables. Each item of
        /// table "0076" becomes the first component of MSH-9, each suitable event becomes the
        /// second component, and each of the three versions goes in MSH-12, so 2 types × 4 events
        /// would scan 24 synthetic messages.
        /// </summary>
        private static void GetAllAnonymizableFields(ReplacementScanResults replacementScanResults)
        {
            List<string> msh12s = new List<string> { "2.3.1", "2.5.1", "2.9" };
            Message m = new Message("", true);
            string tableId = "0076";
            foreach (XDataTableItem item in m.DescriptionManager.DataTables[tableId].Items.Values)
            {
                XDataTable subDataTable = GetEventTypesDataTable(item.Value, m.DescriptionManager);
                if (subDataTable != null)
                {
                    foreach (KeyValuePair<string, XDataTableItem> subItem in subDataTable.Items)
                    {
                        foreach (string msh12 in msh12s)
                        {
                            // The fields run MSH-3 to MSH-12 in order, with MSH-8 empty; the nine
                            // extra pipes pad out the trailing empty fields.
                            string hl7Text = "MSH|^~\\&|DravaZo|Instance1|DravaZo|Instance2|" + Helpers.GetIso8601String(DateTime.Now) + "||" + item.Value + "^" + subItem.Value.Value + "|0000000|P|" + msh12 + new string('|', 9) + Environment.NewLine;
                            m = new Message(hl7Text, true);
                            // Must run before the scan so SegmentsForCurrentMessageType reflects
                            // the type, event and version just written into MSH.
                            m.UpdateDescriptionManager();
                            GetReplacementsFromDescriptionManager(replacementScanResults, m);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sorts each child part of every segment for the current message type into the scan sets
        /// by data type, description text or table id. The checks are independent, so one part can
        /// land in several sets. Dots in part names become dashes, so a name such as "PID.5" is
        /// stored as the path "PID-5".
        /// </summary>
        private static void GetReplacementsFromDescriptionManager(ReplacementScanResults replacementScanResults, Message m)
        {
            // When the description manager has no segment list for the message type, nothing is
            // collected and the results stay as they were.
            if (m.DescriptionManager.SegmentsForCurrentMessageType != null)
            {
                foreach (XSegment segment in m.DescriptionManager.SegmentsForCurrentMessageType)
                {
                    foreach (XBasePart part in segment.GetChildParts())
                    {
                        if (part.DataTypeName == "XPN" || part.DataTypeName == "PN")
                        {
                            replacementScanResults.allXPN.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTypeName == "XAD" || part.DataTypeName == "AD")
                        {
                            replacementScanResults.allXAD.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTypeName == "XTN")
                        {
                            replacementScanResults.allXTN.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTypeName == "XON")
                        {
                            replacementScanResults.allXON.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTypeName == "XCN")
                        {
                            replacementScanResults.allXCN.Add(part.Name.Replace(".", "-"));
                        }
                        // Birthdays and death dates are found by exact description text, not by
                        // data type.
                        if (part.Description == "Date/Time of Birth")
                        {
                            replacementScanResults.allBirthdays.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.Description == "Patient Death Date and Time")
                        {
                            replacementScanResults.allDeathdays.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTableId == "HL70001")
                        {
                            replacementScanResults.allGenders.Add(part.Name.Replace(".", "-"));
                        }
                        if (part.DataTableId == "HL70005")
                        {
                            replacementScanResults.allRaces.Add(part.Name.Replace(".", "-"));
                        }
                        // Coded fields in MSH are excluded, so header values such as type and
                        // version are never replaced with table lookups.
                        if (!string.IsNullOrEmpty(part.DataTableId) && segment.Name != "MSH")
                        {
                            string dataTableIndex = part.DataTableId;
                            // The "HL7" prefix is removed before the lookup, and the shortened id
                            // is what gets stored and later embedded in the variable text.
                            if (dataTableIndex.StartsWith("HL7", StringComparison.Ordinal))
                            {
                                dataTableIndex = dataTableIndex.Substring(3);
                            }

                            XDataTable dataTable = m.DescriptionManager.GetDataTable(dataTableIndex);
                            if (dataTable != null)
                            {
                                // Tables with no items are skipped because a lookup would have
                                // nothing to pick from. ContainsKey keeps the first table id seen
                                // for a path, since Add would throw on a duplicate key.
                                if (dataTable.Items.Count > 0 && !replacementScanResults.allDataTables.ContainsKey(part.Name.Replace(".", "-")))
                                {
                                    replacementScanResults.allDataTables.Add(part.Name.Replace(".", "-"), dataTableIndex);
                                }
                            }
                        }

                    }
                }
            }

        }
        /// <summary>
        /// Collects the paths found while scanning. HashSets remove the duplicates that arise
        /// because the same field appears in many scanned message types and versions. allDataTables
        /// maps a path to its table id without the "HL7" prefix.
        /// </summary>
        class ReplacementScanResults
        {
            public HashSet<string> allXPN= new HashSet<string>();
            public HashSet<string> allXAD=new HashSet<string>();
            public HashSet<string> allXTN=new HashSet<string>();
            public HashSet<string> allXON=new HashSet<string>();
            public HashSet<string> allXCN=new HashSet<string>();
            public HashSet<string> allBirthdays=new HashSet<string>();
            public HashSet<string> allDeathdays=new HashSet<string>();
            public HashSet<string> allGenders=new HashSet<string>();
            public HashSet<string> allRaces=new HashSet<string>();
            public Dictionary<string, string> allDataTables=new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns a new table holding only the entries of table "0003" whose values
        /// GetSuitableMSH92 lists for messageType. When that list is empty, the full table is
        /// returned unfiltered, and when table "0003" is null, null is returned.
        /// </summary>
        private static XDataTable GetEventTypesDataTable(string messageType, DescriptionManager descriptionManager)
        {
            string tableId = "0003";

            XDataTable eventTypes = descriptionManager.DataTables[tableId];
            if (eventTypes != null)
            {
                XDataTable subDataTable = new XDataTable();
                List<string> goodDataTableItems = XMessageType.GetSuitableMSH92(messageType);

                if (goodDataTableItems.Count > 0)
                {
                    foreach (KeyValuePair<string, XDataTableItem> p in eventTypes.Items.Where(p => goodDataTableItems.Contains(p.Value.Value)))
                    {
                        subDataTable.Items.Add(p.Key, p.Value);
                    }
                    return subDataTable;
                }

            }

            return eventTypes;
        }

        /// <summary>
        /// Groups rules under the first three characters of their path, e.g. "PID-5.2" goes under
        /// "PID". Paths of two characters or fewer are dropped, and list order is kept within each
        /// group.
        /// </summary>
        private static Dictionary<string, List<Replacement>> LoadReplacements(List<Replacement> allReplacements)
        {
            Dictionary<string, List<Replacement>> replacements = new Dictionary<string, List<Replacement>>();
            foreach (Replacement r in allReplacements)
            {
                if (r.Path.Length > 2)
                {
                    string segmentName = r.Path.Substring(0, 3);
                    if (!replacements.ContainsKey(segmentName))
                    {
                        replacements.Add(segmentName, new List<Replacement>());
                    }
                    replacements[segmentName].Add(r);
                }
            }
            return replacements;
        }

        /// <summary>
        /// Holds the configured rules used by both public Anonymize overloads, keyed by segment
        /// header; the setter lets callers swap the whole set.
        /// </summary>
        public Dictionary<string, List<Replacement>> Replacements { get; set; }

        /// <summary>
        /// Writes unresolved variable templates such as ${DataTable:...} into every matching
        /// non-empty field, using rules rebuilt from this message's own structure on every call.
        /// </summary>
        public void AddTemplateFields(Message message)
        {
            Dictionary<string, List<Replacement>> templateReplacements = LoadReplacements(GetReplacements(message));

            Anonymize(message, templateReplacements, ReplacementType.VariableTemplate, null);

        }
        /// <summary>
        /// Template rules are applied only to the listed paths. When none of them matched any rule,
        /// each path gets a heuristic instead: coded fields get a table variable, CX and date
        /// fields get id or time variables, MSH-10 gets the instance id. A field that already holds
        /// a variable is resolved back to a value, so a second call on the same path toggles it.
        /// </summary>
        public void AddTemplateFields(Message message, List<string> pathsToReplace)
        {
            Dictionary<string, List<Replacement>> templateReplacements = LoadReplacements(GetReplacements(message));

            if (!Anonymize(message, templateReplacements, ReplacementType.VariableTemplate, pathsToReplace))
            {
                foreach (string path in pathsToReplace)
                {

                    BasePart basePart = message.GetPart(new PathSplitter(path));
                    if (basePart != null)
                    {
                        if (basePart.HasDataTable)
                        {
                            // A field that already holds a variable is turned into a concrete
                            // value and the rest of the loop is skipped for it.
                            if (basePart.Text.Contains("${"))
                            {
                                try
                                {
                                    basePart.Text = GetValueFromVariableText(basePart.Text);
                                    continue;

                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }



                            string dataTableId = basePart.DataTableId;
                            if (basePart.DataTableId.StartsWith("HL7"))
                            {
                                dataTableId = basePart.DataTableId.Substring(3);
                            }
                            // Builds the same ${DataTable:HL7\id?} form as
                            // AddHL7DataTableReplacements, after the same "HL7" prefix strip.
                            basePart.Text = $"${{DataTable:HL7\\{dataTableId}?}}";
                        }
                        else
                        {
                            SearchPathResult spr = message.DescriptionManager.GetPathDescription(new PathSplitter(path));
                            if (spr!=null)
                            {
                                switch (spr.Part.DataTypeName)                           
                                {
                                    case "CX":
                                        AddVariableOrRevertToValue(basePart, "${WorkflowInstanceId}");
                                        continue;
                                    case "DT":
                                    case "DTM":
                                    case "TS":
                                        //store a variable for current datetime
                                        string dateTimeFormat = Helpers.GetDateFormat(basePart.Text);
                                        if(dateTimeFormat== "yyyyMMddTHHmmss")
                                        {
                                            dateTimeFormat = "yyyyMMddHHmmss";
                                        }
                                        AddVariableOrRevertToValue(basePart, $"${{CurrentDateTime:{dateTimeFormat}}}");
                                        continue;

                                    default:
                                        break;

                                }
                            }
                            // Reached only when the description lookup failed or the type was
                            // neither CX nor a date, so MSH-10 still gets the instance id
                            // variable.
                            if (basePart.GetPath() == "MSH-10")
                            {
                                AddVariableOrRevertToValue(basePart, "${WorkflowInstanceId}");
                                continue;
                            }
                            if (basePart.Text.Contains("${"))
                            {

                                basePart.Text = GetValueFromVariableText(basePart.Text);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Toggles a field: text that already holds a variable is resolved to its value, and any
        /// other text is replaced by the given variable.
        /// </summary>
        private void AddVariableOrRevertToValue(BasePart part, string replacementVariable)
        {
            if (part.Text.Contains("${"))
            {
                part.Text = GetValueFromVariableText(part.Text);
            }
            else
            {
                part.Text = replacementVariable;
            }
        }

        /// <summary>
        /// Applies the configured rules to every segment, resolving each value through the workflow
        /// instance. The bool result is ignored here.
        /// </summary>
        public void Anonymize(Message message)
        {
            Anonymize(message, Replacements, ReplacementType.DataTableData, null);
        }
        /// <summary>
        /// Resolves the configured rules on the listed paths only. When none of the listed paths
        /// matched a rule, each path instead gets a heuristic value: table lookup, shifted date,
        /// random digits, filler words or an x mask.
        /// </summary>
        public void Anonymize(Message message, List<string> pathsToReplace)
        {


            if (!Anonymize(message, Replacements, ReplacementType.DataTableData, pathsToReplace))
            {
                foreach (string path in pathsToReplace)
                {

                    BasePart basePart = message.GetPart(new PathSplitter(path));
                    if (basePart != null)
                    {
                        // Looked up before the text checks because the date branch below needs the
                        // path's data type.
                        SearchPathResult spr = message.DescriptionManager.GetPathDescription(new PathSplitter(path));
                        // Text that already holds a variable is resolved in place rather than
                        // replaced with a heuristic value.
                        if (basePart.Text.Contains("${"))
                        {

                            basePart.Text = GetValueFromVariableText(basePart.Text);
                        }
                        else
                        {

                            if (basePart.HasDataTable)
                            {
                                string dataTableId = basePart.DataTableId;
                                if (basePart.DataTableId.StartsWith("HL7"))
                                {
                                    dataTableId = basePart.DataTableId.Substring(3);
                                }
                                // A failed or empty table lookup falls through to the date, number
                                // and text heuristics below; the exception is swallowed for that
                                // reason.
                                try
                                {
                                    string tableLookupValue = GetValueFromVariableText($"${{DataTable:HL7\\{dataTableId}?}}");
                                    if (!string.IsNullOrEmpty(tableLookupValue))
                                    {
                                        basePart.Text = tableLookupValue;
                                        continue;
                                    }
                                }
                                catch (Exception)
                                {
                                    //ignore
                                }
                            }
                            if (spr != null)
                            {
                                switch (spr.Part.DataTypeName)
                                {
                                    case "DT":
                                    case "DTM":
                                    case "TS":
                                        DateTime dateTime = DateTime.Now;
                                        // The text is parsed only when the helper returns
                                        // something other than the "x" passed in; otherwise the
                                        // current time is used as the base.
                                        if(Helpers.ParseISO8601StringToString(basePart.Text,"x") != "x")
                                        {
                                            dateTime = Helpers.ParseISO8601String(basePart.Text);
                                        }

                                        string dateTimeFormat = Helpers.GetDateFormat(basePart.Text);

                                        if (dateTimeFormat == "yyyyMMddTHHmmss")
                                        {
                                            dateTimeFormat = "yyyyMMddHHmmss";
                                        }


                                        string formattedDateTime = dateTime.ToString(dateTimeFormat);
                                        // Matching text means the original parsed and round-trips
                                        // in its own format, so it is shifted. Otherwise the text
                                        // is just rewritten in the detected format from the parsed
                                        // or current time.
                                        if (basePart.Text == formattedDateTime)
                                        {
                                            // A date within the last year is moved back by 2 to
                                            // 365 days, since Random.Next's upper bound is
                                            // exclusive; an older one moves by up to 365 days
                                            // either way. Both also move by up to two hours, -7200
                                            // to 7199 seconds.
                                            if (dateTime > DateTime.Now.AddYears(-1))
                                            {
                                                dateTime = dateTime.AddDays(new Random().Next(-365, -1)).AddSeconds(new Random().Next(-7200, 7200));
                                            }
                                            else
                                            {
                                                dateTime = dateTime.AddDays(new Random().Next(-365, 365)).AddSeconds(new Random().Next(-7200, 7200));
                                            }
                                            basePart.Text = dateTime.ToString(dateTimeFormat);
                                            continue;
                                        }
                                        else
                                        {
                                            basePart.Text = formattedDateTime;
                                            continue;

                                        }
                                    default:
                                        break;

                                }
                            }

                            // Integer text is replaced by a random number with the same digit
                            // count, e.g. "12345" gives Next(10000, 100000), a five-digit value.
                            // Math.Min keeps the upper bound within int range for ten-digit input,
                            // and a leading minus sign counts as a digit, so it is lost.
                            int i;
                            if (int.TryParse(basePart.Text, out i))
                            {

                                basePart.Text = new Random().Next((int)Math.Pow(10, (basePart.Text.Length - 1)), (int)Math.Min(Math.Pow(10, (basePart.Text.Length)), int.MaxValue)).ToString();
                            }
                            else
                            {
                                if (basePart.Text.Contains(" "))
                                {
                                    // Counts words by single spaces, so double spaces add empty
                                    // entries and lengthen the filler.
                                    int numberOfWords = basePart.Text.Split(' ').Length;
                                    string[] exampleText = "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Sed do eiusmod tempor incididunt ut labore et dolore magna aliqua.".Split(' ');
                                    List<string> words = new List<string>();
                                    for (int j = 0; j < numberOfWords; j++)
                                    {
                                        // The modulo cycles through the filler words, so a text
                                        // with more words than the sample repeats from the start;
                                        // three words give "Lorem ipsum dolor".
                                        words.Add(exampleText[(j % exampleText.Length)]);
                                    }
                                    basePart.Text = String.Join(" ", words);
                                }
                                else
                                {
                                    // A single word keeps its length but loses its content, e.g.
                                    // six characters become "xxxxxx".
                                    basePart.Text = new string('x', basePart.Text.Length);
                                }
                            }

                        }
                    }
                }
            }
        }



        /// <summary>
        /// Core pass shared by all four public methods. It returns true when at least one part
        /// qualified for a rule, which the path-list overloads use to decide whether to run their
        /// fallback heuristics.
        /// </summary>
        private bool Anonymize(Message message, Dictionary<string, List<Replacement>> replacements, ReplacementType replacementType, List<string> pathsToReplace)
        {
            bool replacementDone = false;
            foreach (Segment s in message.AllSegments)
            {
                // Rules are looked up by segment header, matching the three-character keys built
                // by LoadReplacements.
                if (replacements.ContainsKey(s.Header))
                {
                    foreach (var replacement in replacements[s.Header])
                    {
                        PathSplitter currentPath = new PathSplitter(replacement.Path);
                        // The path is cut back to its field so every repetition of that field can
                        // be found, then each repetition's segment and repeat indexes are copied
                        // into the full path so the rule reaches the right component in each
                        // occurrence.
                        PathSplitter tempPath = new PathSplitter(currentPath.ToFieldTerminatingPath());
                        Field part = s.GetPart(tempPath) as Field;
                        if (part != null)
                        {
                            IEnumerable<Field> allRepeats = part.GetRelatedRepeatField(false);
                            foreach (var f in allRepeats)
                            {
                                tempPath = new PathSplitter(f.GetPath());
                                currentPath.SegmentIndex = tempPath.SegmentIndex;
                                currentPath.FieldRepeatIndex = tempPath.FieldRepeatIndex;

                                BasePart bp = message.GetPart(currentPath);
                                if (bp != null)
                                {
                                    ReplacementType bpReplacementType = replacementType;
                                    if (pathsToReplace != null)
                                    {
                                        PathSplitter bpPath = new PathSplitter(bp.GetPath());
                                        // A path without a segment index gets "[1]" so it compares
                                        // equal to the indexed form callers pass in
                                        // pathsToReplace.
                                        if (String.IsNullOrEmpty(bpPath.SegmentIndex))
                                        {
                                            bpPath.SegmentIndex = "[1]";
                                        }
                                        if (!pathsToReplace.Contains(bpPath.ToString()))
                                        {
                                            continue;
                                        }
                                        // In a listed-path pass, a field that already holds a
                                        // variable is resolved to a value instead of receiving the
                                        // template again.
                                        if (bp.Text.Contains("${"))
                                        {
                                            bpReplacementType = ReplacementType.DataTableData;
                                        }
                                    }
                                    // && binds tighter than ||, so a rule applies when Always is
                                    // set, or when the text is non-empty and not the two-quote
                                    // value HL7 uses as an explicit null.
                                    if (replacement.Always || !String.IsNullOrEmpty(bp.Text) && bp.Text != "\"\"")
                                    {
                                        replacementDone = true;
                                        switch (bpReplacementType)
                                        {
                                            case ReplacementType.DataTableData:
                                                // Resolved immediately through the shared workflow
                                                // instance; VariableTemplate below stores the raw
                                                // ${...} text unresolved.
                                                bp.Text = GetValueFromVariableText(replacement.Value);
                                                break;
                                            case ReplacementType.VariableTemplate:
                                                bp.Text = replacement.Value;
                                                break;
                                            case ReplacementType.XXXXXXXX:
                                                {
                                                    // Masks with as many x characters as the current
                                                    // text, so the field length is kept.
                                                    string mask = new string('x', bp.Text.Length);
                                                    bp.Text = mask;
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            // Called once per pass, after all segments, whether or not any replacement was made.
            workflowInstance.MoveUtilizedDataTablesForward();
            return replacementDone;
        }

        /// <summary>
        /// Every variable text in this class, in rules and in fallback heuristics, goes through
        /// this method and so through the one shared workflow instance.
        /// </summary>
        private string GetValueFromVariableText(string value)
        {
            return workflowInstance.ProcessVariables(value);
        }
    }

    /// <summary>
    /// One rule: a path, a replacement value or variable template, and an Always flag that forces
    /// replacement even when the field is empty.
    /// </summary>
    public class Replacement
    {
        public Replacement(string text)
        {
            PopulateFromText(text);
        }
        public Replacement()
        {
        }

        /// <summary>
        /// Parses the tab-separated line form, e.g. "MSH-8\tDravaZoAnon\tAlways" gives Path
        /// "MSH-8", Value "DravaZoAnon" and Always true. A line without a tab leaves Path and Value
        /// null, and any third column containing "Always" sets the flag.
        /// </summary>
        private void PopulateFromText(string text)
        {
            string[] parts = text.Split('\t');
            if (parts.Length > 1)
            {
                Path = parts[0];
                Value = parts[1];
            }
            if (parts.Length > 2)
            {
                Always = parts[2].Contains("Always");
            }
        }
        public string Path { get; set; }

        public string Value { get; set; }


        public bool Always { get; set; }

        private string GetAlways()
        {
            if (!Always)
            {
                return "";
            }
            return "\tAlways";

        }
        /// <summary>
        /// Produces the same tab-separated form PopulateFromText reads. "\tAlways" is appended only
        /// when the flag is set, so a rule without it is written with two columns.
        /// </summary>
        public override string ToString()
        {
            return Path + "\t" + Value + GetAlways();
        }
    }
}
