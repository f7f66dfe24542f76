/*
 * Keeps the function and workflow settings of one application as typed collections, saved as JSON
 * under the machine's program-data folder in a folder for the settings version. Load reads that
 * file, or creates and saves a fresh instance when none exists, and Save writes the whole object
 * back. The default editor sending behaviour and the default receiver are excluded from the JSON.
 * Each is stored as a bare id in its own text file beside it and resolved against its collection
 * when read. UpgradeAllWorkflowsToTheCurrentVersion asks each stored setting to upgrade itself,
 * turns failures into notifications and then saves.
 */
using DravaZo.Functions.Settings;
using DravaZo.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace DravaZo.Functions
{
    public sealed class FunctionSettings
    {
        /// <summary>
        /// This number becomes a folder level in every settings path, so Save, Load and the
        /// default-id files all move together when it changes; Load in a new version folder finds
        /// no file and starts from empty settings.
        /// </summary>
        private const int currentSettingsVersion = 1;

        /// <summary>
        /// Shown by UpgradeAllWorkflowsToTheCurrentVersion in place of a receiver's upgrade
        /// exception whose text is exactly the newer-version message.
        /// </summary>
        public const string InvalidVersionMessage = "This workflow was created in a newer version of DravaZo.  This could cause errors, and an inability to run or edit this workflow. It may also work without fault. Please retest or upgrade Integration Host. This message isn't automatically deleted once the problem is resolved.";

        public ObservableCollection<IEditorSendingBehaviourSetting> EditorSendingBehaviourSettings { get; private set; } = new ObservableCollection<IEditorSendingBehaviourSetting>();

        public ObservableCollection<ISenderSetting> SenderSettings { get; private set; } = new ObservableCollection<ISenderSetting>();
        public ObservableCollection<IReceiverSetting> ReceiverSettings { get; private set; } = new ObservableCollection<IReceiverSetting>();

        /// <summary>
        /// Cached ids behind the two Default properties; Guid.Empty means "not read from its text
        /// file yet" or "cleared". Being private fields, they are not written by the Json.NET
        /// serializer's default member rules.
        /// </summary>
        private Guid defaultEditorSendingBehaviour = Guid.Empty;
        private Guid defaultReceiver = Guid.Empty;

        public ObservableCollection<IAutomaticSendSetting> AutomaticSenderSettings { get; private set; } = new ObservableCollection<IAutomaticSendSetting>();

        public ObservableCollection<ISourceProviderSetting> SourceProviderSettings { get; private set; } = new ObservableCollection<ISourceProviderSetting>();
        public ObservableCollection<IClientResponseDestinationSetting> ClientResponseDestinationSettings { get; private set; } = new ObservableCollection<IClientResponseDestinationSetting>();

        public ObservableCollection<IFilterSetting> FilterSettings { get; private set; } = new ObservableCollection<IFilterSetting>();
        public ObservableCollection<ITransformerSetting> TransformerSettings { get; private set; } = new ObservableCollection<ITransformerSetting>();
        public ObservableCollection<IActivitySetting> ActivitySettings { get; private set; } = new ObservableCollection<IActivitySetting>();

        public ObservableCollection<IMessageTypeSetting> MessageTypeSettings { get; private set; } = new ObservableCollection<IMessageTypeSetting>();

        public FunctionSettings()
        {
            
        }

        /// <summary>
        /// Writes this whole object to FunctionSettings.json in the current-version folder.
        /// ApplicationName must already be set, since it is part of the path.
        /// </summary>
        public void Save()
        {
            // Writing a file into a folder that does not exist fails, so the folder is created
            // first on a first run.
            EnsureSettingsDirectoryExists();      

            Helpers.SerializeNewtonSoftJSON(FunctionSettingsFilePath(ApplicationName, currentSettingsVersion), this);
        }

        /// <summary>
        /// Builds the current-version settings folder for ApplicationName, creates it when it is
        /// missing and returns its path.
        /// </summary>
        private string EnsureSettingsDirectoryExists()
        {
            var directory = FunctionSettingsDirectory(ApplicationName, currentSettingsVersion);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return directory;
        }

        /// <summary>
        /// Returns the stored settings for applicationName, or a new saved instance when there is
        /// no file yet. The default ids are not loaded here; their getters read them lazily on
        /// first use.
        /// </summary>
        public static FunctionSettings Load(string applicationName)
        {
            string storedSettingFile = FunctionSettingsFilePath(applicationName);

            if (!File.Exists(storedSettingFile))
            {
                // A missing file is treated as a first run rather than an error: a new instance is
                // made with the given name and saved at once, so the file exists on the next Load.
                Log.Instance.Info($"Function Settings Created");
                var fSettings = new FunctionSettings() { ApplicationName = applicationName };
                fSettings.Save();
                return fSettings;
            }

            // ApplicationName is a public serialized property, so it comes back from the file and
            // later Save calls reach the same path.
            return Helpers.DeserializeNewtonSoftJSON<FunctionSettings>(storedSettingFile);
        }

        /// <summary>
        /// Current-version form of the folder below; for application "App" and version 1 the last
        /// segments are App, Settings and 1 under the program-data path.
        /// </summary>
        public static string FunctionSettingsDirectory(string applicationName)
        {
            return FunctionSettingsDirectory(applicationName, currentSettingsVersion);
        }

        public static string FunctionSettingsDirectory(string applicationName, int version)
        {
            //%programdata%/landario/applicationName/settings/versionNumber/FunctionSettings.json
            return Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "landario" + Path.DirectorySeparatorChar.ToString() + applicationName + Path.DirectorySeparatorChar.ToString() + "Settings" + Path.DirectorySeparatorChar.ToString() + version.ToString());
        }

        public static string FunctionSettingsFilePath(string applicationName)
        {
            return FunctionSettingsFilePath(applicationName, currentSettingsVersion);
        }

        /// <summary>
        /// Uses the main file name; the three-argument overload is also used for the default-id
        /// text files, so they sit in the same folder as the JSON.
        /// </summary>
        public static string FunctionSettingsFilePath(string applicationName, int version)
        {
            return FunctionSettingsFilePath(applicationName, version, "FunctionSettings.json");
        }
        public static string FunctionSettingsFilePath(string applicationName, int version, string fileName)
        {
            return Path.Combine(FunctionSettingsDirectory(applicationName, version), fileName);
        }

        /// <summary>
        /// Workflows share the application folder with Settings but have no version level beneath
        /// them.
        /// </summary>
        public static string WorkflowsDirectory(string applicationName)
        {
            return Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "landario" + Path.DirectorySeparatorChar.ToString() + applicationName + Path.DirectorySeparatorChar.ToString() + "Workflows");
        }

        /// <summary>
        /// Every settings path is built from this name, so it must be set before Save or before
        /// either Default property is used.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Kept out of the JSON and held as an id in DefaultEditorSendingBehaviour.txt, so changing
        /// the default writes one small file without saving the whole settings.
        /// </summary>
        [JsonIgnore]
        public IEditorSendingBehaviourSetting DefaultEditorSendingBehaviour
        {
            get
            {
                // The file is read only while the cached id is empty; after that the cache is used
                // until the setter changes it.
                if (this.defaultEditorSendingBehaviour == Guid.Empty)
                {
                    string fileName = FunctionSettingsFilePath(this.ApplicationName, currentSettingsVersion, "DefaultEditorSendingBehaviour.txt");
                    if (File.Exists(fileName))
                    {
                        // The file holds the Guid's text form as written by the setter; text that
                        // is not a Guid makes the Guid constructor throw.
                        this.defaultEditorSendingBehaviour =  new Guid(File.ReadAllText(fileName));
                    }
                    else
                    {
                        return null;
                    }

                }
                // The id is matched against the current collection on each read, so a default
                // whose setting has been removed returns null while the id stays cached.
                foreach (IEditorSendingBehaviourSetting setting in EditorSendingBehaviourSettings)
                {
                    if (setting.Id == defaultEditorSendingBehaviour)
                    {
                        return setting;
                    }
                }
                return null;
            }
            set
            {
                // Nothing is written when the same setting is assigned again; null always runs, so
                // clearing also removes a file that may still be on disk.
                if (value == null || this.defaultEditorSendingBehaviour != value.Id)
                {
                    // The setter can run before any Save, so the folder may not exist yet.
                    this.EnsureSettingsDirectoryExists();
                    var fileName = FunctionSettingsFilePath(this.ApplicationName, currentSettingsVersion, "DefaultEditorSendingBehaviour.txt");
                    if (value == null)
                    {
                        this.defaultEditorSendingBehaviour = Guid.Empty;
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    else
                    {
                        this.defaultEditorSendingBehaviour = value.Id;
                        // The id is written as its string form, which the getter reads back with
                        // new Guid.
                        File.WriteAllText(fileName, value.Id.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Same scheme as DefaultEditorSendingBehaviour, using DefaultReceiver.txt and matching
        /// against ReceiverSettings.
        /// </summary>
        [JsonIgnore]
        public IReceiverSetting DefaultReceiver
        {
            get
            {
                if (this.defaultReceiver == Guid.Empty)
                {
                    string fileName = FunctionSettingsFilePath(this.ApplicationName, currentSettingsVersion, "DefaultReceiver.txt");
                    if (File.Exists(fileName))
                    {
                        this.defaultReceiver = new Guid(File.ReadAllText(fileName));
                    }
                    else
                    {
                        return null;
                    }

                }
                foreach (IReceiverSetting setting in this.ReceiverSettings)
                {
                    if (setting.Id == defaultReceiver)
                    {
                        return setting;
                    }
                }
                return null;
            }
            set
            {
                if (value == null || this.defaultReceiver != value.Id)
                {
                    this.EnsureSettingsDirectoryExists();
                    var fileName = FunctionSettingsFilePath(this.ApplicationName, currentSettingsVersion, "DefaultReceiver.txt");
                    if (value == null)
                    {
                        this.defaultReceiver = Guid.Empty;
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                        }
                    }
                    else
                    {
                        this.defaultReceiver = value.Id;
                        File.WriteAllText(fileName, value.Id.ToString());
                    }
                }
            }
        }

        public void Upgrade()
        {

        }

        /// <summary>
        /// Calls Upgrade on each receiver, activity, filter, message type, sender, transformer and
        /// editor behaviour setting of SystemSettings.Instance.FunctionSettings, in that order,
        /// then saves that instance. Automatic send, source provider and client response
        /// destination settings are not visited here.
        /// </summary>
        public void UpgradeAllWorkflowsToTheCurrentVersion()
        {
            foreach (var ReceiverSetting in SystemSettings.Instance.FunctionSettings.ReceiverSettings)
            {
                // Each Upgrade call has its own try, so one failing setting is logged and notified
                // while the rest still upgrade.
                try
                {
                    ReceiverSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    var msg = ex.Message;
                    // For receivers the newer-version error is swapped for the longer
                    // InvalidVersionMessage. Every receiver failure becomes a notification keyed
                    // by the receiver's id under "WorkflowVersionGreaterThanServer".
                    if (msg == "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        msg = InvalidVersionMessage;
                    }
                    Log.Instance.Warn(ex);
                    NotificationsManager.Instance.CreateNotification(msg, ReceiverSetting.Id, true, "WorkflowVersionGreaterThanServer");
                }
            }

            foreach (var ActivitySetting in SystemSettings.Instance.FunctionSettings.ActivitySettings)
            {
                try
                {
                    ActivitySetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    // For the remaining kinds the newer-version error is only logged; any other
                    // message becomes a "WorkflowUpgradeError" notification for that setting's id.
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, ActivitySetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            foreach (var FilterSetting in SystemSettings.Instance.FunctionSettings.FilterSettings)
            {
                try
                {
                    FilterSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, FilterSetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            foreach (var MessageTypeSetting in SystemSettings.Instance.FunctionSettings.MessageTypeSettings)
            {
                try
                {
                    MessageTypeSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, MessageTypeSetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            foreach (var SenderSetting in SystemSettings.Instance.FunctionSettings.SenderSettings)
            {
                try
                {
                    SenderSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, SenderSetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            foreach (var TransformerSetting in SystemSettings.Instance.FunctionSettings.TransformerSettings)
            {
                try
                {
                    TransformerSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, TransformerSetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            foreach (var EditorSendingMethodSetting in SystemSettings.Instance.FunctionSettings.EditorSendingBehaviourSettings)
            {
                try
                {
                    EditorSendingMethodSetting.Upgrade();
                }
                catch (Exception ex)
                {
                    Log.Instance.Warn(ex);
                    if (ex.Message != "Cannot import this workflow as it was created on a newer version.  Please upgrade to import.")
                    {
                        NotificationsManager.Instance.CreateNotification(ex.Message, EditorSendingMethodSetting.Id, true, "WorkflowUpgradeError");
                    }
                }
            }
            // Saving after the loops persists whatever state the Upgrade calls left, including for
            // settings that threw.
            SystemSettings.Instance.FunctionSettings.Save();
            
        }
    }
}
