/*
 * Keeps named global variable definitions in a shared JSON settings file, and stores their values
 * in a per-variable text file, in the database through MessageLogger, or read-only in Azure Key
 * Vault. GlobalVariables is a lazily created singleton. Host loads the definitions, after which
 * GetValue resolves a name through an in-memory value dictionary and then the storage location,
 * while SetValueIfGlobalVariable writes values back. Definitions marked EncryptValue store values
 * through GlobalVariableValueProtector, which wraps AES ciphertext in a prefixed JSON envelope
 * under a key derived from a key file. The reserved ServerRole name is answered from system
 * settings and can never be defined, set or removed.
 */
using DravaZo.Functions;
using DravaZo.MessageLog;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Azure.Security.KeyVault.Secrets;
using Azure.Identity;
using IntegrationHost;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace DravaZo.GlobalVariables
{
    public sealed class GlobalVariables
    {
        /// <summary>
        /// Matched case-insensitively by IsServerRoleVariable. Every public lookup checks it before
        /// consulting the dictionaries.
        /// </summary>
        public const string ServerRoleVariableName = "ServerRole";
        /// <summary>
        /// volatile so the double-checked read in Instance sees a fully published object.
        /// </summary>
        static volatile GlobalVariables instance;
        static object syncRoot = new Object();
        /// <summary>
        /// Folder that holds one "&lt;name&gt;.txt" value file per File-stored variable. The string
        /// object is also used as the lock for those file reads and writes.
        /// </summary>
        static string fileStoragePath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, $"Landario{Path.DirectorySeparatorChar}GlobalVariables{Path.DirectorySeparatorChar}");
        bool isHosted = false;
        /// <summary>
        /// JSON list of definitions only. Values live in the per-variable storage locations, not in
        /// this file.
        /// </summary>
        private readonly string settingPath = Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, $"Landario{Path.DirectorySeparatorChar}SharedSettings{Path.DirectorySeparatorChar}GlobalVariables.json");

        GlobalVariables()
        {

        }

        /// <summary>
        /// Double-checked locking: the object is built in a local and assigned only after both
        /// dictionaries exist, so no thread can observe an instance with null dictionaries.
        /// </summary>
        public static GlobalVariables Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            GlobalVariables newInstance = new GlobalVariables();
                            GlobalVariables.EnsureDirectoryExists();
                            // Both dictionaries use case-insensitive invariant comparison, so
                            // "Foo" and "foo" are the same variable.
                            newInstance.VariableDictionary = new Dictionary<string, GlobalVariable>(StringComparer.InvariantCultureIgnoreCase);
                            newInstance.InMemoryValues = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                            instance = newInstance;
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Stays false until Host loads at least one definition or a definition is added. Several
        /// lookups return early while it is false.
        /// </summary>
        public bool HasVariables { get; private set; }

        private Dictionary<string, GlobalVariable> VariableDictionary { get; set; }

        private Dictionary<string, string> InMemoryValues { get; set; }

        /// <summary>
        /// Must be called before definitions are visible. Until then only ServerRole resolves, and
        /// GetValue throws KeyNotFoundException for any other name.
        /// </summary>
        public void Host()
        {
            //need to import variables
            isHosted = true;
            instance.LoadGlobalVariables();
        }

        /// <summary>
        /// Replaces all definitions and cached values with the file's contents. A missing file
        /// leaves both empty and HasVariables false.
        /// </summary>
        private void LoadGlobalVariables()
        {
            Log.Instance.Debug("Global variable will be loaded from - " + settingPath);
            VariableDictionary.Clear();
            lock (InMemoryValues)
            {
                InMemoryValues.Clear();
            }
            if (!File.Exists(settingPath))
            {
                HasVariables = false;
                Log.Instance.Debug("Global path not found - " + settingPath);
                return;
            }

            List<GlobalVariable> variables = Helpers.DeserializeNewtonSoftJSON<List<GlobalVariable>>(settingPath);
            // A null deserialized list is treated as empty. Entries that are null or have a blank
            // name are skipped.
            foreach (GlobalVariable define in variables ?? new List<GlobalVariable>())
            {
                if (define == null || string.IsNullOrWhiteSpace(define.Name))
                {
                    continue;
                }

                // An unrecognised Purpose number from the file falls back to Text rather than
                // failing the load.
                if (!Enum.IsDefined(typeof(GlobalVariablePurpose), define.Purpose))
                {
                    define.Purpose = GlobalVariablePurpose.Text;
                }

                // Assignment by index means a later duplicate name, compared case-insensitively,
                // replaces the earlier one.
                VariableDictionary[define.Name] = define;
                Log.Instance.Debug("Global variable loaded - " + define.Name);
            }

            HasVariables = VariableDictionary.Count > 0;
            if (!HasVariables)
            {
                Log.Instance.Debug("No Global variables found.");
            }
        }

        /// <summary>
        /// Rewrites the whole definition list. The directory is created first because the settings
        /// folder may not exist yet.
        /// </summary>
        private void SaveGlobalVariables()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settingPath));
            Helpers.SerializeNewtonSoftJSON(settingPath, ListGlobalVariableDefinitions());
        }

        public List<GlobalVariable> ListGlobalVariableDefinitions()
        {
            return VariableDictionary.Values.ToList();
        }

        public GlobalVariable GetVariableDefinition(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            if (VariableDictionary.ContainsKey(name))
            {
                return VariableDictionary[name];
            }

            return null;
        }

        /// <summary>
        /// Shorthand that defines a plain, unencrypted Text variable and always stores the given
        /// value.
        /// </summary>
        public void AddOrEditGlobalVariableDefinition(string name, StorageLocations storageLocation, bool cache, string value)
        {
            AddOrEditGlobalVariableDefinition(name, storageLocation, cache, GlobalVariablePurpose.Text, false, value, true);
        }

        /// <summary>
        /// Replaces the definition and then decides what happens to the stored value. With
        /// updateStoredValue, value is written, or cleared when null. Without it, a value held
        /// outside the vault is carried over to the new definition. A move into the vault clears
        /// the old store. A move out of the vault clears the new location. The definitions file is
        /// saved last.
        /// </summary>
        public void AddOrEditGlobalVariableDefinition(string name, StorageLocations storageLocation, bool cache, GlobalVariablePurpose purpose, bool encryptValue, string value, bool updateStoredValue)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Global variable name is required.", nameof(name));
            }

            if (IsServerRoleVariable(name))
            {
                throw new InvalidOperationException("'ServerRole' is a reserved, read-only built-in Global Variable.");
            }

            GlobalVariable existingVariable = GetVariableDefinition(name);
            string existingValue = null;
            // Carry-over only applies when not updating, an old definition exists, neither the old
            // nor the new location is the vault, and a value is actually stored.
            bool hadExistingStoredValue = !updateStoredValue
                && existingVariable != null
                && existingVariable.StorageLocation != StorageLocations.AzureVault
                && storageLocation != StorageLocations.AzureVault
                && HasStoredValue(name);

            // The value is read while the old definition is still in the dictionary, so GetValue
            // uses the old location and old encryption setting to read it.
            if (hadExistingStoredValue)
            {
                existingValue = GetValue(name);
            }

            GlobalVariable define = new GlobalVariable(name, storageLocation, cache)
            {
                Purpose = purpose,
                EncryptValue = encryptValue
            };

            // The new definition replaces the old one before any writes, so the writes below use
            // the new location and EncryptValue.
            VariableDictionary[name] = define;
            HasVariables = true;
            // Dropping the cached entry is required. SetValueIfGlobalVariable skips writing when
            // the cached value already equals the new one, so a carried-over value would otherwise
            // never be re-stored under the new encryption setting or location.
            InvalidateCachedValue(name);

            if (storageLocation == StorageLocations.AzureVault)
            {
                // ClearStoredValueRaw is given the old definition because ClearStoredValue would
                // now look up the vault definition and do nothing.
                if (existingVariable != null && existingVariable.StorageLocation != StorageLocations.AzureVault)
                {
                    ClearStoredValueRaw(existingVariable, name);
                }
            }
            else if (updateStoredValue)
            {
                if (value == null)
                {
                    ClearStoredValue(name);
                }
                else
                {
                    SetValueIfGlobalVariable(name, value);
                }
            }
            else if (hadExistingStoredValue)
            {
                // Re-saving the plain text through the new definition re-encrypts or decrypts it.
                // For example, switching EncryptValue from false to true rewrites the same value
                // as an envelope.
                if (existingValue == null)
                {
                    ClearStoredValue(name);
                }
                else
                {
                    SetValueIfGlobalVariable(name, existingValue);
                }
            }
            else if (existingVariable?.StorageLocation == StorageLocations.AzureVault && storageLocation != StorageLocations.AzureVault)
            {
                // Coming out of the vault leaves nothing to carry over, so any stale value already
                // at the new location is removed.
                ClearStoredValue(name);
            }

            SaveGlobalVariables();
        }

        /// <summary>
        /// The stored value is cleared before the definition is removed, because ClearStoredValue
        /// needs the definition to find the store. Unknown names only lose any cached entry.
        /// </summary>
        public void RemoveGlobalVariableDefinition(string name)
        {
            if (IsServerRoleVariable(name))
            {
                return;
            }

            if (VariableDictionary.ContainsKey(name))
            {
                ClearStoredValue(name);
                VariableDictionary.Remove(name);
                SaveGlobalVariables();
            }

            InvalidateCachedValue(name);
            HasVariables = VariableDictionary.Count > 0;
        }

        /// <summary>
        /// ServerRole is always reported as a global variable, even before Host or when no
        /// definitions exist.
        /// </summary>
        public bool IsGlobalVariable(string variableName)
        {
            if (IsServerRoleVariable(variableName))
            {
                return true;
            }

            if (!HasVariables)
            {
                return false;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the raw stored text without decrypting it. Vault variables always report false
        /// because their values are never stored locally.
        /// </summary>
        public bool HasStoredValue(string variableName)
        {
            if (IsServerRoleVariable(variableName))
            {
                return true;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return false;
            }

            GlobalVariable globalVariable = VariableDictionary[variableName];
            if (globalVariable.StorageLocation == StorageLocations.AzureVault)
            {
                return false;
            }

            return ReadStoredValueRaw(globalVariable, variableName) != null;
        }

        /// <summary>
        /// Returns the decrypted value, exactly as GetValue does.
        /// </summary>
        public string GetStoredValueForEditing(string variableName)
        {
            return GetValue(variableName);
        }

        /// <summary>
        /// Throws KeyNotFoundException for names that are not defined. File and Database values are
        /// decrypted when needed, while vault values are returned as read.
        /// </summary>
        public string GetValue(string variableName)
        {
            if (IsServerRoleVariable(variableName))
            {
                ServerRole serverRole = SystemSettings.Instance.ServerContext.Role;
                return serverRole.ToString();
            }

            if (!HasVariables)
            {
                throw new KeyNotFoundException("Cannot find the global variable " + variableName);
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                throw new KeyNotFoundException("Cannot find the global variable " + variableName);
            }

            GlobalVariable globalVariable = VariableDictionary[variableName];

            // Only variables marked Cache read from the in-memory entry. The branches below store
            // an entry even when Cache is false.
            if (globalVariable.Cache)
            {
                lock (InMemoryValues)
                {
                    if (InMemoryValues.ContainsKey(variableName))
                    {
                        return InMemoryValues[variableName];
                    }
                }
            }

            switch (globalVariable.StorageLocation)
            {
                case StorageLocations.File:
                    {
                        // A missing file gives null, and null passes through unwrapping unchanged.
                        string plainText = UnwrapStoredValue(globalVariable,GetSettingFromFile(globalVariable.Name));
                        lock (InMemoryValues)
                        {
                            // This entry is also what SetValueIfGlobalVariable compares against to
                            // skip rewriting an unchanged value.
                            InMemoryValues[variableName] = plainText;
                        }
                        return plainText;
                    }
                case StorageLocations.Database:
                    {
                        string plainText = UnwrapStoredValue(globalVariable,MessageLogger.Instance.GlobalVariableGet(globalVariable.Name));
                        lock (InMemoryValues)
                        {
                            InMemoryValues[variableName] = plainText;
                        }
                        return plainText;
                    }
                case StorageLocations.AzureVault:
                    {
                        // A vault failure does not throw. It comes back as text beginning "Failed
                        // to get secret from vault", which is returned to the caller.
                        string temp = GetSettingFromVault(variableName);

                        // Failure text is not cached, so the next call queries the vault again.
                        if (!temp.StartsWith("Failed to get secret from vault", StringComparison.Ordinal))
                        {
                            lock (InMemoryValues)
                            {
                                //after getting config always cache value in memory
                                InMemoryValues[variableName] = temp;
                            }
                        }

                        return temp;
                    }
                default:
                    throw new NotImplementedException("Invalid global variable storage type");
            }
        }

        /// <summary>
        /// Silently ignores ServerRole, unknown names and the case where no definitions exist. For
        /// vault variables it only drops the cached entry, because the vault is not written.
        /// </summary>
        public void SetValueIfGlobalVariable(string variableName, string value)
        {
            if (IsServerRoleVariable(variableName))
            {
                return;
            }

            if (!HasVariables)
            {
                return;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return;
            }

            GlobalVariable globalVariable = VariableDictionary[variableName];

            if (globalVariable.StorageLocation == StorageLocations.AzureVault)
            {
                InvalidateCachedValue(variableName);
                return;
            }

            lock (InMemoryValues)
            {
                //update in memory value
                if (!InMemoryValues.ContainsKey(variableName) || InMemoryValues[variableName] != value)
                {
                    InMemoryValues[variableName] = value;
                   
                    // The in-memory entry is set before the store write, so if the write throws,
                    // the entry already holds the new value.
                    string valueToStore = WrapStoredValue(globalVariable, value);

                    switch (globalVariable.StorageLocation)
                    {
                        case StorageLocations.AzureVault:
                            //we cannot write back to the vault, so nothing to do    
                            break;
                        case StorageLocations.File:
                            // A null value is written to the file as an empty string by
                            // SetSetting.
                            SetSetting(globalVariable.Name, valueToStore);
                            break;
                        case StorageLocations.Database:
                            MessageLogger.Instance.GlobalVariableSet(globalVariable.Name, valueToStore);
                            break;
                        default:
                            throw new NotImplementedException("Invalid global variable storage type");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the stored value and the cached entry. Ignores the same names that
        /// SetValueIfGlobalVariable ignores.
        /// </summary>
        public void ClearStoredValue(string variableName)
        {
            if (IsServerRoleVariable(variableName))
            {
                return;
            }

            if (!HasVariables)
            {
                return;
            }

            if (!VariableDictionary.ContainsKey(variableName))
            {
                return;
            }

            GlobalVariable globalVariable = VariableDictionary[variableName];
            if (globalVariable.StorageLocation == StorageLocations.AzureVault)
            {
                InvalidateCachedValue(variableName);
                return;
            }

            ClearStoredValueRaw(globalVariable, variableName);
            InvalidateCachedValue(variableName);
        }

        /// <summary>
        /// Each "${name}" token whose name is a global variable is replaced with that variable's
        /// value. Null values leave the token in place. Vault failure text would be substituted as
        /// the value.
        /// </summary>
        public string ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(string value)
        {
            List<string> vars = FunctionHelpers.GetListOfVariablesInText(value);
            foreach (string varName in vars)
            {
                if (GlobalVariables.Instance.IsGlobalVariable(varName))
                {
                    string thisValue = GlobalVariables.Instance.GetValue(varName);
                    if (thisValue != null)
                    {
                        value = value.Replace("${" + varName + "}", thisValue);
                    }
                }
            }

            return value;
        }

        private static string GetSettingFromFile(string name)
        {
            // Serialises per-variable file access within this process with the writers and
            // deleters below.
            lock (GlobalVariables.fileStoragePath)
            {
                string filePath = GetFilePath( name);
                string returnValue = null;
                if (File.Exists(filePath))
                {
                    returnValue = File.ReadAllText(filePath);
                }               
                return returnValue;
            }

        }

        private static bool IsServerRoleVariable(string variableName)
        {
            return string.Equals(variableName, ServerRoleVariableName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns stored text without decryption, or null when nothing is stored. Vault variables
        /// always give null.
        /// </summary>
        private static string ReadStoredValueRaw(GlobalVariable globalVariable, string name)
        {
            switch (globalVariable.StorageLocation)
            {
                case StorageLocations.File:
                    return GetSettingFromFile(name);
                case StorageLocations.Database:
                    return MessageLogger.Instance.GlobalVariableGet(name);
                case StorageLocations.AzureVault:
                    return null;
                default:
                    throw new NotImplementedException("Invalid global variable storage type");
            }
        }

        private static void ClearStoredValueRaw(GlobalVariable globalVariable, string name)
        {
            switch (globalVariable.StorageLocation)
            {
                case StorageLocations.File:
                    {
                        string filePath = GetFilePath(name);
                        lock (GlobalVariables.fileStoragePath)
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                        }

                        break;
                    }
                case StorageLocations.Database:
                    // For the database, clearing means storing null under the name.
                    MessageLogger.Instance.GlobalVariableSet(name, null);
                    break;
                case StorageLocations.AzureVault:
                    break;
                default:
                    throw new NotImplementedException("Invalid global variable storage type");
            }
        }

        /// <summary>
        /// Decrypts when the definition asks for it, or when the text carries the envelope prefix.
        /// A value saved encrypted therefore still reads correctly after EncryptValue is switched
        /// off. Unprotect returns plain text unchanged, so plain text under EncryptValue also
        /// passes through.
        /// </summary>
        private static string UnwrapStoredValue(GlobalVariable globalVariable, string storedValue)
        {
            if (storedValue == null)
            {
                return null;
            }

            if (globalVariable.EncryptValue || GlobalVariableValueProtector.IsProtectedValue(storedValue))
            {
                return GlobalVariableValueProtector.Unprotect(storedValue);
            }

            return storedValue;
        }

        /// <summary>
        /// Encrypts only when EncryptValue is set. Null stays null so the caller can write an empty
        /// or null value.
        /// </summary>
        private static string WrapStoredValue(GlobalVariable globalVariable, string value)
        {
            if (value == null)
            {
                return null;
            }

            if (!globalVariable.EncryptValue)
            {
                return value;
            }

            return GlobalVariableValueProtector.Protect(value);
        }

        private static string GetSettingFromVault(string name)
        {
            // A new client is created on each call, authenticated by DefaultAzureCredential
            // against SharedSettings.AzureVaultUrl.
            SecretClient client = new SecretClient(new Uri(SharedSettings.AzureVaultUrl), new DefaultAzureCredential());

            try
            {
                Azure.Response<KeyVaultSecret> secretResponse = client.GetSecret(name);
                KeyVaultSecret secret = secretResponse?.Value;
                if (secret == null)
                {
                    // A missing secret value is reported as failure text with the same prefix that
                    // GetValue checks for.
                    return "Failed to get secret from vault: " + "Secret for '" + name + "' is not readable.  It must be text.";
                }
                return secret.Value;
            }
            catch (Exception ex)
            {
                Log.Instance.Error("Failed to get secret from vault '" + name + "'");
                // Any exception becomes failure text, so callers must test the prefix rather than
                // catch exceptions.
                return "Failed to get secret from vault '" + name + "': " + ex.Message;
            }
        }

        /// <summary>
        /// The name is used directly as the file name, for example "Foo" gives "Foo.txt" in
        /// fileStoragePath.
        /// </summary>
        private static string GetFilePath(string name)
        {            
            string path = Path.Combine(fileStoragePath, name + ".txt");
            return path;
        }

        /// <summary>
        /// Up to four attempts, with 10, 50 and 140 ms pauses between them (200 ms in total). An
        /// IOException from the fourth attempt propagates to the caller.
        /// </summary>
        private static void SetSetting(string name, string value)
        {
            lock (GlobalVariables.fileStoragePath)
            {
                try
                {
                    File.WriteAllText(GetFilePath(name), value ?? string.Empty);
                }
                catch (IOException)
                {
                    // Antivirus / Search indexer / Defender briefly locks a freshly written file.
                    // Wait briefly and retry -- the transient lock clears within milliseconds.
                    System.Threading.Thread.Sleep(10);
                    try { File.WriteAllText(GetFilePath(name), value ?? string.Empty); }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(50);
                        try { File.WriteAllText(GetFilePath(name), value ?? string.Empty); }
                        catch (IOException)
                        {
                            System.Threading.Thread.Sleep(140);
                            File.WriteAllText(GetFilePath(name), value ?? string.Empty);
                        }
                    }
                }
            }
        }

        private static void EnsureDirectoryExists()
        {
            if (!Directory.Exists(fileStoragePath))
                Directory.CreateDirectory(fileStoragePath);
        }

        /// <summary>
        /// Removes the cached entry, if present, under the same lock that the readers and writers
        /// use.
        /// </summary>
        private void InvalidateCachedValue(string name)
        {
            lock (InMemoryValues)
            {
                if (InMemoryValues.ContainsKey(name))
                {
                    InMemoryValues.Remove(name);
                }
            }
        }
    }

    /// <summary>
    /// The serialized shape of one definition in the settings file. Values are not part of it.
    /// </summary>
    public class GlobalVariable
    {
        /// <summary>
        /// Newtonsoft uses this constructor, so definitions read without a Purpose default to Text.
        /// </summary>
        public GlobalVariable()
        {
            Purpose = GlobalVariablePurpose.Text;
        }

        public GlobalVariable(string name, StorageLocations storageLocation, bool cache) : this()
        {
            Name = name;
            StorageLocation = storageLocation;
            Cache = cache;
        }

        public string Name { get; set; }
        public StorageLocations StorageLocation { get; set; }
        public GlobalVariablePurpose Purpose { get; set; }
        public bool EncryptValue { get; set; }
        public bool Cache { get; set; }
    }

    /// <summary>
    /// Encrypts values as the prefix followed by JSON holding a version, a base64 IV and a base64
    /// ciphertext. The AES key is derived from a key file stored in the shared settings folder.
    /// </summary>
    internal static class GlobalVariableValueProtector
    {
        /// <summary>
        /// Marks a stored value as encrypted. IsProtectedValue and UnwrapStoredValue recognise
        /// envelopes by this exact, case-sensitive prefix.
        /// </summary>
        private const string EnvelopePrefix = "DRAVAZOGV1:";
        private const string Pepper = "DravaZo.GlobalVariables.Pepper.v1";
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The key file holds random bytes; the AES key used is derived from them and never written
        /// itself.
        /// </summary>
        private static readonly string KeyFilePath = Path.Combine(
            EnvironmentFunctions.Instance.ProgramDataPath,
            $"Landario{Path.DirectorySeparatorChar}SharedSettings{Path.DirectorySeparatorChar}GlobalVariableProtection.key");
        /// <summary>
        /// Derived once per process, so replacing the key file has no effect until restart.
        /// </summary>
        private static byte[] cachedKey;

        public static bool IsProtectedValue(string storedValue)
        {
            return !string.IsNullOrEmpty(storedValue)
                && storedValue.StartsWith(EnvelopePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Creates the key file on first use. Each call uses a fresh random 16-byte IV, so equal
        /// inputs produce different envelopes.
        /// </summary>
        public static string Protect(string plainText)
        {
            if (plainText == null)
            {
                return null;
            }

            byte[] key = GetOrCreateKeyMaterial(true);
            byte[] iv = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            // Uses the Aes defaults (CBC mode, PKCS7 padding) with the 32-byte derived key, which
            // selects AES-256.
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (MemoryStream cipherText = new MemoryStream())
                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                using (CryptoStream crypto = new CryptoStream(cipherText, encryptor, CryptoStreamMode.Write))
                using (StreamWriter writer = new StreamWriter(crypto, Encoding.UTF8))
                {
                    writer.Write(plainText);
                    writer.Flush();
                    // The final block must be flushed before reading the stream, or the padded
                    // last block would be missing from the ciphertext.
                    crypto.FlushFinalBlock();

                    EncryptedEnvelope envelope = new EncryptedEnvelope
                    {
                        Version = 1,
                        Iv = Convert.ToBase64String(iv),
                        CipherText = Convert.ToBase64String(cipherText.ToArray())
                    };

                    return EnvelopePrefix + JsonConvert.SerializeObject(envelope);
                }
            }
        }

        /// <summary>
        /// Null, empty and non-prefixed text are returned unchanged. Bad base64, a wrong key or
        /// corrupt ciphertext throw from the conversion or decryption calls.
        /// </summary>
        public static string Unprotect(string storedValue)
        {
            if (string.IsNullOrEmpty(storedValue))
            {
                return storedValue;
            }

            if (!IsProtectedValue(storedValue))
            {
                return storedValue;
            }

            // allowCreate is false so a missing key file throws, instead of creating a new key
            // that could not decrypt existing envelopes.
            byte[] key = GetOrCreateKeyMaterial(false);
            EncryptedEnvelope envelope = JsonConvert.DeserializeObject<EncryptedEnvelope>(
                storedValue.Substring(EnvelopePrefix.Length));
            // Only version 1 envelopes are accepted. JSON that deserializes to null is refused in
            // the same way.
            if (envelope == null || envelope.Version != 1)
            {
                throw new InvalidOperationException("The encrypted Global Variable value format is not supported.");
            }

            byte[] iv = Convert.FromBase64String(envelope.Iv);
            byte[] cipherText = Convert.FromBase64String(envelope.CipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (MemoryStream stream = new MemoryStream(cipherText))
                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                using (CryptoStream crypto = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(crypto, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Creates 32 random bytes in the key file when it is absent and allowed. The key is the
        /// SHA-256 of the file bytes followed by the UTF-8 bytes of Pepper, which always gives 32
        /// bytes whatever the file's length.
        /// </summary>
        private static byte[] GetOrCreateKeyMaterial(bool allowCreate)
        {
            lock (SyncRoot)
            {
                if (cachedKey != null)
                {
                    return cachedKey;
                }

                if (!File.Exists(KeyFilePath))
                {
                    if (!allowCreate)
                    {
                        throw new InvalidOperationException(
                            $"The Global Variable protection key file was not found at '{KeyFilePath}'. " +
                            "Restore the host ProgramData backup, or re-enter the secure Global Variable values.");
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath));
                    byte[] randomKey = new byte[32];
                    using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    {
                        random.GetBytes(randomKey);
                    }

                    File.WriteAllBytes(KeyFilePath, randomKey);
                }

                // The file is read back even right after creation, so the new and existing paths
                // derive the key in the same way.
                byte[] keyMaterial = File.ReadAllBytes(KeyFilePath);
                byte[] pepperBytes = Encoding.UTF8.GetBytes(Pepper);
                byte[] combined = new byte[keyMaterial.Length + pepperBytes.Length];
                Buffer.BlockCopy(keyMaterial, 0, combined, 0, keyMaterial.Length);
                Buffer.BlockCopy(pepperBytes, 0, combined, keyMaterial.Length, pepperBytes.Length);

                using (SHA256 sha256 = SHA256.Create())
                {
                    cachedKey = sha256.ComputeHash(combined);
                }

                return cachedKey;
            }
        }

        private sealed class EncryptedEnvelope
        {
            public int Version { get; set; }

            public string Iv { get; set; }

            public string CipherText { get; set; }
        }
    }
}
