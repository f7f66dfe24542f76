/*
 * Models a file-system tree node that Json.NET can serialize. Both lists start empty. Rename keeps
 * the first name as ServerName, so GetServerName returns the name the node had before any renames.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
	[Serializable()] [JsonObject]
	public class DirectoryStructure
    {
        #region Properties

        /// <summary>
        /// Json.NET fills a private setter only when the property is marked like this; without the
        /// attribute, Name would not round-trip.
        /// </summary>
        [JsonProperty]
        public string Name { get; private set; }
        [JsonProperty]
        public string ServerName { get; private set; }
        public bool IsFile { get; set; }
        public List<DirectoryStructure> SubDirectories { get; set; }
        public List<string> Files { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Creates both lists so callers can add children without null checks.
        /// </summary>
        public DirectoryStructure()
        {
            this.SubDirectories = new List<DirectoryStructure>();
            this.Files = new List<string>();
        }

        public DirectoryStructure(string name, bool isFile)
            : this()
        {
            this.Name = name;
            this.IsFile = isFile;
        }

        #endregion Constructors

        #region Query Method

        /// <summary>
        /// Returns the pre-rename name when one was recorded, otherwise the current name.
        /// </summary>
        public string GetServerName()
        {
            return this.ServerName ?? this.Name;
        }

        #endregion Query Method

        #region Update Method

        /// <summary>
        /// Records the original name only on the first rename. For example, "a" renamed to "b" and
        /// then to "c" leaves ServerName "a" and Name "c".
        /// </summary>
        public void Rename(string newName)
        {
            // An empty ServerName is treated the same as null, so it is also overwritten.
            if (string.IsNullOrEmpty(this.ServerName))
                this.ServerName = this.Name;

            this.Name = newName;
        }

        #endregion Update Method
    }
}
