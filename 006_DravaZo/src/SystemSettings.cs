/*
 * Provides one process-wide settings object, created lazily under a lock. It also creates empty
 * workflow instance and variable-counter dictionaries the first time it is built. The send
 * connection and source provider lookups find a setting by Guid in FunctionSettings. An unknown id
 * falls back to the first entry, and the lookup throws when no entries exist. The object also
 * carries the read-only flag, the server context and lists of custom transformer and activity
 * types.
 */
using DravaZo.Extensions;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Transformers;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo
{
    public sealed class SystemSettings
    {
        /// <summary>
        /// The field is volatile so that a thread that skips the lock still sees a fully assigned
        /// reference.
        /// </summary>
        private static volatile SystemSettings instance;
        private static object syncRoot = new Object();
        private List<TransformerType> customTransfomerTypes;
        private List<Type> customActivityTypes;

        private SystemSettings()
        {
            ServerContext = new ServerContext();
        }

        public static SystemSettings Instance
        {
            get
            {
                // Double-checked locking. The outer check avoids the lock once the instance
                // exists, and the inner check stops two waiting threads from each creating an
                // instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new SystemSettings();
                            // The dictionaries are created only here, on the first creation, so
                            // they are never null until a setter replaces them.
                            instance.WorkflowInstanceIdDictionary = new Dictionary<Guid, int>();
                            instance.WorkflowVariableCounterDictionary = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                        }
                    }
                }

                return instance;
            }
        }

        public FunctionSettings FunctionSettings { get; set; }
        public IServerContext ServerContext { get; set; }

        public IAutomaticSendSetting GetAutomaticSendConnectionBySendConnection(IEditorSendingBehaviourSetting setting)
        {
            if (setting == null)
                throw new ArgumentNullException(nameof(setting));

            // The setting's AutomaticSendSettings Guid selects the connection through the id
            // lookup below.
            return GetAutomaticSendConnectionById(setting.AutomaticSendSettings);
        }

        public IAutomaticSendSetting GetAutomaticSendConnectionById(Guid id)
        {
            // The lookup throws when FunctionSettings is null or the list is null or empty, so the
            // fallback to index 0 below always has an entry.
            if (FunctionSettings == null || FunctionSettings.AutomaticSenderSettings == null || FunctionSettings.AutomaticSenderSettings.Count == 0)
                throw new Exception("Cannot continue without any Automatic Send connections");

            foreach (var setting in FunctionSettings.AutomaticSenderSettings)
            {
                if (id == setting.Id)
                    return setting;
            }            

            // An id with no match, such as Guid.Empty, returns the first connection instead of
            // null.
            return FunctionSettings.AutomaticSenderSettings[0];
        }

        public ISourceProviderSetting GetSourceProviderBySendConnection(IEditorSendingBehaviourSetting setting)
        {
            if (setting == null)
                throw new ArgumentNullException(nameof(setting));

            return GetSourceProviderById(setting.SourceProviderSettings);
        }

        public ISourceProviderSetting GetSourceProviderById(Guid id)
        {
            if (FunctionSettings == null || FunctionSettings.SourceProviderSettings == null || FunctionSettings.SourceProviderSettings.Count == 0)
                throw new Exception("Cannot continue without any Source Provider connections");

            foreach (var setting in FunctionSettings.SourceProviderSettings)
            {
                if (id == setting.Id)
                    return setting;
            }

            // As with send connections, an unknown id returns the first source provider.
            return FunctionSettings.SourceProviderSettings[0];
        }

        public bool ReadOnlyMode { get; set; }
        public bool NotReadOnlyMode { get { return !this.ReadOnlyMode; } }

        public Dictionary<Guid, int> WorkflowInstanceIdDictionary { get; private set; }

        public Dictionary<string, long> WorkflowVariableCounterDictionary { get; private set; }

        public void SetWorkflowInstanceIdDictionary(Dictionary<Guid, int> settings)
        {
            // The dictionary is stored as given, with no copy and no null replacement.
            this.WorkflowInstanceIdDictionary = settings;
        }

        public void SetWorkflowVariableCounterDictionary(Dictionary<string, long> settings)
        {
            // A copy is made with case-insensitive keys, so "Count" and "count" map to the same
            // counter. Null gives an empty dictionary.
            this.WorkflowVariableCounterDictionary = settings == null ? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, long>(settings, StringComparer.OrdinalIgnoreCase);
        }

        public IEnumerable<TransformerType> GetCustomTransformerTypes()
        {
            // A fresh list is built on every call from the visible catalog transformers, and their
            // numeric message types are cast to MessageTypes.
            return ExtensionMetadataAuthority.GetCatalog()
                .CustomTransformers
                .Where(item => item.IsVisible)
                .Select(item => new TransformerType(item.TypeName, item.DisplayName)
                {
                    SupportedMessageTypes = item.SupportedMessageTypes.Select(value => (MessageTypes)value).ToList(),
                })
                .ToList();
        }

        internal IEnumerable<Type> GetCustomActivityTypes()
        {
            // The list is cached after the first call, so later calls reuse the same list.
            if (customActivityTypes != null)
                return instance.customActivityTypes;

            Instance.customActivityTypes = GetImpletmentationsOfInterfaceFromCustomLibs(typeof(Integrations.ICustomActivity));

            return Instance.customActivityTypes;
        }

        static List<Type> GetImpletmentationsOfInterfaceFromCustomLibs(Type interfaceType)
        {
            // The list is always empty, so no custom activity types are found.
            return new List<Type>();
        }

        public static bool InterfaceFilter(Type typeObj, Object criteriaObj)
        {
            // Two types match when their ToString values are equal, which is the full name
            // including the namespace.
            return typeObj.ToString() == criteriaObj.ToString();
        }
    }
}
