/*
 * Holds named sets of message highlighters and uses them to validate parsed messages. Each
 * highlighter pairs a message path with a filter, a colour and an invalidating flag, and a
 * highlighter "fires" when its filter's Compare returns true for the part at that path. A lazily
 * created singleton keeps the working rules in MessageHighlighters. Assigning
 * CurrentHighlightersCollection copies a set into MessageHighlighters, stores its name in user
 * settings and raises PropertyChanged. Saving writes each set twice: a .json file named after the
 * set's Name in the highlighters directory, and a validators file named after its Description,
 * which GetHighlightersByProfileName reads and caches by profile name. When a named set's file is
 * missing, loading falls back to the first set on disk or to a generated set of invalid-date
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DravaZo;
using DravaZo.Functions;
using DravaZo.MessageFilters;
using DravaZo.Workflow.Properties;
using Microsoft.Win32;

namespace DravaZo.MessageHighlighters
{
    /// <summary>
    /// Reached only through Instance, because the constructor is private. Several members read the
    /// static instance field directly instead of Instance, so they rely on Instance having been
    /// read at least once before they run.
    /// </summary>
    public sealed class ValidationManager : INotifyPropertyChanged
    {
        private ValidationManager()
        {
        }

        /// <summary>
        /// Extension of the per-set files in highlightersDir. LoadAllHighlighterSets strips it from
        /// file names to recover set names, and LoadHighlighters(string) adds it back.
        /// </summary>
        private const string HighlighterSetFileExtension = ".json";

        /// <summary>
        /// Ends with a directory separator, so callers build validators file names by appending to
        /// it with + rather than Path.Combine.
        /// </summary>
        private static string ValidatorsPath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, $"Landario{Path.DirectorySeparatorChar}SharedSettings{Path.DirectorySeparatorChar}Validators{Path.DirectorySeparatorChar}");
        /// <summary>
        /// Marked volatile so the unlocked null check in Instance reads the latest published
        /// reference.
        /// </summary>
        private static volatile ValidationManager instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Backing field for CurrentHighlightersCollection. Assign through the property so the
        /// settings name and MessageHighlighters follow the change.
        /// </summary>
        private HighlightersCollection currentHighlightersCollection;
        /// <summary>
        /// Cache from raw profile name to the set read from ValidatorsPath. SaveHighlighters and
        /// DeleteHighlighterSet clear it so later lookups read the rewritten files again. Profiles
        /// with no file are never cached.
        /// </summary>
        private Dictionary<string, HighlightersCollection> LoadedHighlightersCollection = new Dictionary<string, HighlightersCollection>();
        /// <summary>
        /// Directory holding one .json file per set, named after the set's Name.
        /// </summary>
        private string highlightersDir = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, $"Landario{Path.DirectorySeparatorChar}SharedSettings{Path.DirectorySeparatorChar}Highlighters{Path.DirectorySeparatorChar}");

        public static ValidationManager Instance
        {
            get
            {
                // The first check skips the lock once the singleton exists. The second check
                // inside the lock stops two threads that both saw null from each building one.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            ValidationManager created = new ValidationManager();
                            // Starts as an empty collection. It is replaced as soon as the load
                            // below assigns a set to CurrentHighlightersCollection.
                            created.MessageHighlighters = new ObservableCollection<MessageHighlighter>();
                            // Published before loading because LoadHighlighters reaches code that
                            // reads Instance and instance (LoadHighlighterCollection,
                            // CreateDefaultHighlightersSet). With instance already set, those
                            // calls return this object instead of entering creation again.
                            instance = created;
                            // Loads the set named in settings, or a fallback set, and makes it
                            // current.
                            instance.LoadHighlighters();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// The working rules read by ValidateMessage, IsMessageValid and the one-argument
        /// GetValidationResults. The whole collection is replaced whenever a non-null set is made
        /// current, and SaveHighlighters copies it back into the current set.
        /// </summary>
        public ObservableCollection<MessageHighlighter> MessageHighlighters { get; set; }

        /// <summary>
        /// Stores the verdict on the message as well as returning it, so callers can read it from
        /// either place.
        /// </summary>
        public bool ValidateMessage(IDocumentManagerMessage message)
        {
            message.IsValid = IsMessageValid(message);
            return message.IsValid;
        }

        /// <summary>
        /// Checks only highlighters with InvalidatesMessage set and returns false at the first one
        /// whose filter matches. It looks at the single part from GetPart, whereas
        /// GetValidationResults can check every repeat. With no invalidating highlighters it
        /// returns true.
        /// </summary>
        public bool IsMessageValid(IDocumentManagerMessage message)
        {
            foreach (MessageHighlighter curHighlighter in Instance.MessageHighlighters)
            {
                if (curHighlighter.InvalidatesMessage)
                {
                    BasePart curComponent = message.GetPart(curHighlighter.Path);
                    // A true result from Compare means the rule fired, which here means the
                    // message fails. The part is passed on unchanged even if GetPart gave none.
                    if (curHighlighter.MessageFilter.Compare(curComponent))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Evaluates a HL7 message against the profile's validators and returns a
        /// structured pass/fail outcome. Red (Invalid) highlighters mark a field
        /// as a validation failure; all other colours are treated as passes.
        /// </summary>
        /// <param name="message">A fully parsed HL7 message (Message type)</param>
        /// <param name="profileName">The profile name of the validators to use</param>
        public ValidationOutcome GetValidationOutcome(Message message, string profileName)
        {
            // Uses the validators saved under this profile name, not the current working set.
            HighlightersCollection highlightersCollection = GetHighlightersByProfileName(profileName);

            // A null result means no validators file exists for the profile, so an unknown profile
            // ends in an exception rather than an empty outcome.
            if (highlightersCollection == null)
                throw new Exception("No highlighters found for profile " + profileName);

            // This call also overwrites message.IsValid based on InvalidatesMessage. That verdict
            // can differ from outcome.IsValid, which is decided by colour below.
            List<ValidationResult> results = GetValidationResults(message, highlightersCollection.Highlighters);

            ValidationOutcome outcome = new ValidationOutcome();
            outcome.Profile = profileName;
            // Starts valid, so a message where no rule fires gives IsValid true and an empty
            // Errors list.
            outcome.IsValid = true;

            // Only an exact ColorName of "Red (Invalid)" makes an error. A fired highlighter of
            // any other colour is dropped from the outcome even if it invalidates messages.
            foreach (var result in results)
            {
                // Only treat Red (Invalid) as hard failures
                if (result.MessageHighlighter.ColorName == "Red (Invalid)")
                {
                    outcome.IsValid = false;

                    ValidationError error = new ValidationError();
                    error.Path = result.Path;
                    // Joins the filter's result text with the user text using a full stop and two
                    // spaces. For example, filter text "Bad date" and UserText "Check source" give
                    // "Bad date.  Check source". A blank UserText leaves the filter text alone.
                    error.Reason = result.MessageHighlighter.MessageFilter.GetResultText()
                        + (string.IsNullOrWhiteSpace(result.MessageHighlighter.UserText) ? "" :
                           ".  " + result.MessageHighlighter.UserText);

                    outcome.Errors.Add(error);
                }
            }

            return outcome;
        }

        /// <summary>
        /// Runs the current working rules.
        /// </summary>
        public List<ValidationResult> GetValidationResults(Message message)
        {
            return GetValidationResults(message, Instance.MessageHighlighters);
        }

        /// <summary>
        /// Returns one entry for each part whose filter matched, so the list holds only fired
        /// rules. The message's IsValid flag is then overwritten: false if any fired highlighter
        /// has InvalidatesMessage set, otherwise true.
        /// </summary>
        public List<ValidationResult> GetValidationResults(Message message, IEnumerable<MessageHighlighter> highlighters)
        {
            // Starts true, so a message where no invalidating rule fires ends up valid.
            bool IsValidMessage = true;
            List<ValidationResult> valResults = new List<ValidationResult>();

            foreach (MessageHighlighter curHighlighter in highlighters)
            {
                List<BasePart> curParts = null;
                // When the filter covers repeat fields, every part at the path is checked. For
                // example, two repetitions that both match give two results.
                if (curHighlighter.MessageFilter.IncludesRepeatFields)//we need to check all fields that include the path even if they are repeats
                {
                    curParts = message.GetParts(curHighlighter.Path);
                }
                else
                {
                    // Wraps the single part in a list so the loop below handles both cases the
                    // same way. The element may be null when GetPart found nothing.
                    curParts = new List<BasePart>();
                    BasePart part = message.GetPart(curHighlighter.Path);
                    curParts.Add(part);
                }

                foreach (BasePart curPart in curParts)
                {
                    // A result object is built for every part but kept only if the filter matches.
                    ValidationResult vr = new ValidationResult();
                    vr.MessageHighlighter = curHighlighter;
                    vr.Part = curPart;
                    // FieldName stays unset when there is no part.
                    if (curPart != null)
                        vr.FieldName = curPart.Description;


                    // Compare may receive null here, so a filter that matches absent values can
                    // report a field that is missing.
                    if (curHighlighter.MessageFilter.Compare(curPart))
                    {
                        // With no part to take a path from, the filter's own path string is
                        // reported.
                        if (curPart == null)
                        {
                            vr.Path = curHighlighter.MessageFilter.Path;
                        }
                        else
                        {
                            vr.Path = curPart.GetPath();
                        }
                        vr.Result = true;

                        if (curHighlighter.InvalidatesMessage)
                        {
                            IsValidMessage = false;
                        }

                        valResults.Add(vr);
                    }

                }

            }

            message.IsValid = IsValidMessage;
            return valResults;
        }

        public ObservableCollection<HighlightersCollection> HighlighterSets { get; set; }

        public List<HighlightersCollection> LoadAllHighlighterSets()
        {
            CreateHighlighterDirectory();
            bool containsCurrent = false;
            List<HighlightersCollection> _highlighterSets = new List<HighlightersCollection>();
            // Only files with the set extension in highlightersDir are considered.
            foreach (string fileStr in Directory.GetFiles(highlightersDir, "*" + HighlighterSetFileExtension))
            {
                FileInfo curFile = new FileInfo(fileStr);
                // Turns the file name back into a set name, for example "Lab.json" becomes "Lab".
                // LoadHighlighters then adds ".json" again to locate the file.
                HighlightersCollection highlighterSet = LoadHighlighters(curFile.Name.Substring(0, curFile.Name.Length - curFile.Extension.Length));

                if (highlighterSet != null)
                {
                    // Sorts by the path text followed by "True" or "False" for a colour starting
                    // with "Red". Within one path, for example "PID-7False" sorts before
                    // "PID-7True", so non-red highlighters come before red ones.
                    highlighterSet.Highlighters = highlighterSet.Highlighters.OrderBy(o => o.Path.ToString() + o.ColorName.StartsWith("Red", StringComparison.Ordinal).ToString()).ToList();
                    _highlighterSets.Add(highlighterSet);
                    // Notes whether the set named in settings is on disk.
                    if (highlighterSet.Name == Settings.Default.CurrentMessageHighlighters)
                        containsCurrent = true;
                }


            }

            // The displayed list is ordered by Description. _highlighterSets keeps the order
            // GetFiles returned, and that order is what the fallback below uses.
            instance.HighlighterSets = new ObservableCollection<HighlightersCollection>(_highlighterSets.OrderBy(o => o.Description));


            // Only when sets exist but none matches the settings name. If there are no files, the
            // current set and the setting are left as they were.
            if (!containsCurrent && _highlighterSets.Count > 0)
            {
                // Falls back to the first file found and records its name in settings.
                instance.CurrentHighlightersCollection = _highlighterSets[0];
                Settings.Default.CurrentMessageHighlighters = instance.CurrentHighlightersCollection.Name;
                Settings.Default.Save();
            }


            // Returns a new list, so changes to it do not affect HighlighterSets.
            return instance.HighlighterSets.ToList();
        }

        /// <summary>
        /// Loads the set named in settings and makes it current.
        /// </summary>
        public HighlightersCollection LoadHighlighters()
        {
            HighlightersCollection highlightersCollection = LoadHighlighters(Settings.Default.CurrentMessageHighlighters);
            // Records the name of the set actually loaded, which differs from the requested name
            // when a fallback set was returned.
            Settings.Default.CurrentMessageHighlighters = highlightersCollection.Name;
            CurrentHighlightersCollection = highlightersCollection;
            return highlightersCollection;
        }

        public HighlightersCollection ImportHighlighters(string filePath)
        {
            // Accepts only paths ending with the validators suffix (checked ignoring case) and
            // throws for anything else. The imported set becomes current, is added to
            // HighlighterSets and is saved to both locations.
            HighlightersCollection highlightersCollection;

            // JSON format, identified by the .DravaZoValidators extension
            if (filePath.EndsWith("DravaZoValidators", StringComparison.OrdinalIgnoreCase))
            {
                highlightersCollection = ImportHighlightersJson(filePath);
            }
            else
            {
                // Nothing is changed when this is thrown, because the import stops before any
                // state is assigned.
                throw new InvalidOperationException(
                    "Legacy binary highlighter files are no longer supported. " +
                    "Re-export '" + filePath + "' as a .DravaZoValidators file from an older version or delete it.");
            }

            // The set must be current before saving, because SaveHighlighters names the .json file
            // from the settings name and takes Description from the current set. This assignment
            // also refills MessageHighlighters, which SaveHighlighters writes out.
            Instance.CurrentHighlightersCollection = highlightersCollection;
            // The imported set is added to the list without re-sorting, so it appears at the end.
            Instance.HighlighterSets.Add(highlightersCollection);
            Instance.CurrentHighlightersCollection = highlightersCollection;
            // Writes the imported rules under the imported set's Name and Description, overwriting
            // any existing files with those names.
            Instance.SaveHighlighters();

            // Rebuilds the working rules from the imported set and announces the change, so bound
            // views show the new rules.
            instance.MessageHighlighters = new ObservableCollection<MessageHighlighter>(highlightersCollection.Highlighters);
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("MessageHighlighters"));
            }
            Settings.Default.CurrentMessageHighlighters = highlightersCollection.Name;
            CurrentHighlightersCollection = highlightersCollection;
            return highlightersCollection;
        }

        // Loads highlighters from the new JSON format
        private HighlightersCollection ImportHighlightersJson(string filePath)
        {
            // Reads the file as JSON into a HighlightersCollection through the shared helper.
            HighlightersCollection collection = Helpers.DeserializeNewtonSoftJSON<HighlightersCollection>(filePath);
            return collection;
        }

        private HighlightersCollection LoadHighlighters(string name)
        {
            CreateHighlighterDirectory();

            // Looks for the file in highlightersDir named after the set plus the set extension.
            HighlightersCollection highlightersCollection = LoadHighlighterCollection(Path.Combine(highlightersDir, name + HighlighterSetFileExtension));

            return highlightersCollection;
        }
        private static HighlightersCollection LoadHighlighterCollection(string filePath)
        {
            // A missing file does not produce an error. Instead it triggers a full reload and
            // falls back to another set.
            if (!File.Exists(filePath))
            {
                // This reload can change the current set and the saved settings name.
                Instance.LoadAllHighlighterSets();
                if(Instance.HighlighterSets.Count > 0)
                {
                    // The first set in HighlighterSets, which is ordered by Description.
                    return instance.HighlighterSets[0];
                }
                else
                {
                    // The default set is also made current and saved, so it is on disk afterwards.
                    return instance.CreateDefaultHighlightersSet();
                }
            }

            return Helpers.DeserializeNewtonSoftJSON<HighlightersCollection>(filePath);
        }

        private HighlightersCollection GetHighlightersByProfileName(string profileName)
        {
            // Cache lookup uses the raw profile name, before any characters are removed for the
            // file name.
            if (LoadedHighlightersCollection.ContainsKey(profileName))
                return LoadedHighlightersCollection[profileName];

            // Ensures ValidatorsPath exists. The file name is the profile name with characters the
            // helper treats as invalid replaced by an empty string, plus the validators suffix.
            CreateProgramDataDirectory();
            // Only the .DravaZoValidators JSON format is loaded
            string validatorsFile = ValidatorsPath + Helpers.ReplaceInvalidFileNameChars(profileName, "") + ".DravaZoValidators";
            // A missing file is not cached, so a file added later is found on the next call.
            if (!File.Exists(validatorsFile))
                return null;

            var result = Helpers.DeserializeNewtonSoftJSON<HighlightersCollection>(validatorsFile);
            LoadedHighlightersCollection.Add(profileName, result);
            return result;
        }

        /// <summary>
        /// Writes the working rules into the current set and saves it twice: as the .json file
        /// named by the settings name, and as the validators file named by Description. It then
        /// clears the profile cache so profile lookups pick up the new contents.
        /// </summary>
        public void SaveHighlighters()
        {
            // With no current set, the default set is built. That call makes itself current and
            // runs SaveHighlighters once more. The nested save then finds a current set, so the
            // nesting goes only one level deep.
            if (instance.CurrentHighlightersCollection == null)
                CurrentHighlightersCollection = instance.CreateDefaultHighlightersSet();

            foreach (MessageHighlighter hl in MessageHighlighters)
            {
                // Copies each filter's PathSplitter into the highlighter's Path. Validation
                // resolves parts from Path, so a path edited through the filter takes effect only
                // after a save.
                hl.Path = hl.MessageFilter.PathSplitter;
            }

            // The current set now holds a new list containing the same highlighter objects as
            // MessageHighlighters.
            instance.CurrentHighlightersCollection.Highlighters = MessageHighlighters.ToList();

            CreateHighlighterDirectory();

            // The file name comes from the settings name, not from the set's Name. The
            // CurrentHighlightersCollection setter keeps the two equal whenever a non-null set is
            // assigned.
            Helpers.SerializeNewtonSoftJSON(Path.Combine(highlightersDir, Settings.Default.CurrentMessageHighlighters + HighlighterSetFileExtension),
                new HighlightersCollection { Name = Settings.Default.CurrentMessageHighlighters, Description = instance.CurrentHighlightersCollection.Description, Highlighters = instance.MessageHighlighters.ToList() });

            CreateProgramDataDirectory();
            // This copy is named by Description, which is what GetHighlightersByProfileName reads,
            // so a set's Description acts as its profile name. Two sets with the same Description
            // write to the same validators file.
            Helpers.SerializeNewtonSoftJSON(ValidatorsPath + Helpers.ReplaceInvalidFileNameChars(instance.CurrentHighlightersCollection.Description, "") + ".DravaZoValidators", instance.CurrentHighlightersCollection);
            // Profiles saved earlier may now have changed on disk, so every cached profile is
            // dropped.
            LoadedHighlightersCollection.Clear();
        }

        /// <summary>
        /// Builds a set of 50 highlighters. Each one flags an invalid date in a listed HL7 v2
        /// segment field, is coloured "Red (Invalid)" and invalidates the message. The set is then
        /// made current and saved.
        /// </summary>
        private HighlightersCollection CreateDefaultHighlightersSet()
        {
            // A new PathSplitter is created for every highlighter, so no two highlighters share a
            // path object. The filter gets the same path as text.
            PathSplitter path = new PathSplitter("PID-7");
            HighlightersCollection hc = new HighlightersCollection();
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("MSH-7");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PID-29");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PID-33");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PD1-17");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("NK1-8");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("NK1-9");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("NK1-16");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV1-25");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV1-30");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV1-35");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV1-44");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV1-45");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBX-12");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBX-14");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBX-19");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("AL1-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("DG1-5");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("DG1-19");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-12");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-13");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-18");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-24");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-26");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("IN1-29");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("ROL-5");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("ROL-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("EVN-2");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("EVN-3");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("EVN-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-7");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-8");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-14");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-22");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("OBR-36");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TXA-4");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TXA-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TXA-7");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TXA-8");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("AIS-4");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("AIG-8");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("AIL-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("AIP-6");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TQ1-7");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("TQ1-8");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV2-9");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV2-14");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV2-17");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });
            path = new PathSplitter("PV2-26");
            hc.Highlighters.Add(new MessageHighlighter() { Path = path, ColorName = "Red (Invalid)", InvalidatesMessage = true, 
                MessageFilter = new DateMessageFilter() { Path = path.ToString(), Comparer = DateMessageFilterComparers.InvalidDate, FromType = MessageTypes.HL7V2 } });

            // SaveHighlighters turns this Description into the validators file name, so it also
            // becomes the default set's profile name.
            hc.Description = "Test for invalid dates";
            // The GUID suffix gives each default set its own .json file, so building the default
            // again adds a file rather than replacing one.
            hc.Name = "DefaultMessageHighlighters" + Guid.NewGuid().ToString();
            // Making the set current first matters because SaveHighlighters reads the settings
            // name and MessageHighlighters, which the setter fills.
            instance.CurrentHighlightersCollection = hc;
            instance.SaveHighlighters();
            return hc;
        }

        /// <summary>
        /// Setting a non-null set stores its name in settings and saves them, rebuilds
        /// MessageHighlighters from the set's highlighters and raises PropertyChanged. Setting null
        /// only clears the field and leaves the settings name and MessageHighlighters unchanged.
        /// </summary>
        public HighlightersCollection CurrentHighlightersCollection
        {
            get { return currentHighlightersCollection; }
            set
            {
                currentHighlightersCollection = value;
                if (value != null)
                {
                    Settings.Default.CurrentMessageHighlighters = value.Name;
                    Settings.Default.Save();
                    // The new collection holds the same highlighter objects as the set, so edits
                    // to a highlighter show in both.
                    instance.MessageHighlighters = new ObservableCollection<MessageHighlighter>(value.Highlighters);
                    if (PropertyChanged != null)
                    {
                        // The event names MessageHighlighters, not CurrentHighlightersCollection.
                        PropertyChanged(this, new PropertyChangedEventArgs("MessageHighlighters"));
                    }
                }
            }
        }

        /// <summary>
        /// In the code shown, it is raised only with the name "MessageHighlighters".
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static, so it can run before the singleton exists. Directory.CreateDirectory also
        /// creates any missing parent folders.
        /// </summary>
        public static void CreateProgramDataDirectory()
        {
            if (!Directory.Exists(ValidatorsPath))
            {
                Directory.CreateDirectory(ValidatorsPath);
            }
        }

        /// <summary>
        /// Same check as above, for the per-set .json directory.
        /// </summary>
        public void CreateHighlighterDirectory()
        {
            if (!Directory.Exists(highlightersDir))
            {
                Directory.CreateDirectory(highlightersDir);
            }
        }

        /// <summary>
        /// Saves first so the validators file reflects current edits. It then copies that file,
        /// found by the current set's Description, to the target, replacing any existing file
        /// there.
        /// </summary>
        public void CopyCurrentHighlightersToFilePath(string filename)
        {
            SaveHighlighters();
            File.Copy(ValidatorsPath + Helpers.ReplaceInvalidFileNameChars(instance.CurrentHighlightersCollection.Description, "") + ".DravaZoValidators", filename, true);
        }

        /// <summary>
        /// Moves the set's .json and validators files aside as backups instead of deleting them. It
        /// then drops the profile cache, removes the set from HighlighterSets and makes the first
        /// remaining set current.
        /// </summary>
        public void DeleteHighlighterSet(HighlightersCollection curItem)
        {
            BackupFileIfExists(Path.Combine(highlightersDir, curItem.Name + HighlighterSetFileExtension));
            // The validators file is found by Description, the same way SaveHighlighters named it.
            BackupFileIfExists(ValidatorsPath + Helpers.ReplaceInvalidFileNameChars(curItem.Description, "") + ".DravaZoValidators");

            LoadedHighlightersCollection.Clear();
            instance.CurrentHighlightersCollection = null;
            Instance.HighlighterSets.Remove(curItem);
			// If no sets remain, the current set stays null while MessageHighlighters and the
			// settings name keep their previous values.
			if(instance.HighlighterSets.Count > 0)
				instance.CurrentHighlightersCollection = instance.HighlighterSets[0];
        }

        /// <summary>
        /// Renames an existing file to the first unused backup name. For example, if "A.json.bak"
        /// and "A.json.bak1" exist, the loop tries ".bak" then ".bak1", both taken, and moves the
        /// file to "A.json.bak2".
        /// </summary>
        private static void BackupFileIfExists(string filePath)
        {
            // A missing file needs no backup, so this returns without doing anything.
            if (!File.Exists(filePath)) return;

            string backupPath = filePath + ".bak";
            int attempt = 1;
            while (File.Exists(backupPath))
            {
                backupPath = filePath + ".bak" + attempt;
                attempt++;
            }

            // The original file no longer exists after the move.
            File.Move(filePath, backupPath);
        }
    }
}
