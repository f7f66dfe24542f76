/*
 * Parses CSV text into one flat list of field strings and lets callers read or write fields by
 * zero-based index paths such as "[2]". Parsing uses TextFieldParser unless
 * SharedSettings.UseRegexCSVParsing is set, in which case it uses a split or a regular expression.
 * When ContainsQuotes is true, fields are stored in quoted form with doubled inner quotes. Reads
 * strip that quoting and writes restore it. Text rejoins the stored fields with the delimiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DravaZo.Functions.Settings;
using DravaZo.Workflow;
using Microsoft.VisualBasic.FileIO;
using System.Text.RegularExpressions;
using DravaZo.Integrations;
using System.Linq;
using DravaZo.Workflow.MessageTypeOptions;
using DravaZo.Execution;

namespace DravaZo.Functions
{
    public class CSVMessage : FunctionMessage, IDisposable
    {
        /**********************************************************/
        #region Constructors

        private string delimiter = ",";
        public CSVMessage(string text, IMessageTypeOptions messageTypeOptions)
            : base(text, messageTypeOptions)
        {
            // The delimiter comes from options only when they implement ICsvMessageTypeOptions and
            // give a non-empty Delimiter; otherwise it stays ",".
            ICsvMessageTypeOptions options = MessageTypeOptions as ICsvMessageTypeOptions;
            if (options != null)
            {
                if (!string.IsNullOrEmpty(options.Delimiter))
                {
                    this.delimiter = options.Delimiter;
                }
            }
            // Parsing runs only after the delimiter is chosen, because both parsers depend on it.
            this.SetText(text);
        }

        #endregion
        /**********************************************************/
        #region Properties
        protected override void SetText(string text)
        {
            // The field list is rebuilt from scratch on every parse.
            this.Values = new List<string>();
            if (!SharedSettings.UseRegexCSVParsing)
            {
                // The quote flag is set for the whole message: one quote anywhere makes every
                // field be stored quoted.
                ContainsQuotes = text.Contains("\"");
                using (TextFieldParser csvParser = new TextFieldParser(new StringReader(text)))
                {
                    csvParser.Delimiters = new string[] { this.delimiter };
                    csvParser.TrimWhiteSpace = false;
                    // Fields from every record are appended into one list, and Text joins them
                    // back with the delimiter only.
                    while (!csvParser.EndOfData)
                    {
                        //PFE-162 With parser if there are quotes it does not add them back, so just added them here since it explicity checks for them
                        this.Values.AddRange(csvParser.ReadFields());
                    }
                    if (ContainsQuotes)
                    {
                        // The parser strips quotes, so they are restored here. The raw field "He
                        // said ""hi""" is read as He said "hi" and stored again as "He said
                        // ""hi""".
                        this.Values = Values.Select(x => "\"" + x.Replace("\"", "\"\"") + "\"").ToList();
                    }
                }
            }
            else
            {
                if (delimiter != ",")
                {
                    // Splits on each character of the delimiter, with no quote handling;
                    // ContainsQuotes is not set on this path.
                    this.Values.AddRange(text.Split(this.delimiter.ToCharArray()));
                }
                else
                {
                    ContainsQuotes = text.Contains("\"");
                    // Captures either the content between a pair of quotes or an unquoted run
                    // between commas or the line ends.
                    string regex = "((?<=\")[^\"]*(?=\"(,|$)+)|(?<=,|^)[^,\"]*(?=,|$))";
                    // In simulation-only execution, matching gets a one-second timeout and throws
                    // RegexMatchTimeoutException if it runs longer.
                    Regex r = WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution ?
                        new Regex(regex, RegexOptions.None, TimeSpan.FromSeconds(1)) :
                        new Regex(regex);
                    MatchCollection matches = r.Matches(text);
                    foreach (var item in matches)
                    {
                        string value = item.ToString();
                        if (ContainsQuotes)
                        {
                            // Matched content excludes its quotes, so when the message has quotes
                            // each value is wrapped again.
                            value = "\"" + value + "\"";
                        }
                        this.Values.Add(value);
                    }
                }
            }
        }

        /// <summary>
        /// When true, the entries in Values are in quoted form and accessors convert them.
        /// </summary>
        public bool ContainsQuotes { get; set; }

        public override bool IsWellFormed
        {
            get
            {
                return true;
            }
        }

        private List<string> Values { get; set; }

        public override string Text
        {
            get
            {
                return string.Join(this.delimiter, this.Values);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion
        /**********************************************************/
        #region Methods

        public override IMessage GenerateAcceptMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(string errorMessage)
        {
            return null;
        }

        public override IMessage GenerateErrorMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(string rejectMessage)
        {
            return null;
        }

        public override IMessage GenerateRejectMessage(IReceiverWithResponseSetting setting)
        {
            return null;
        }

        /// <summary>
        /// Brackets are removed, so "[2]" reads index 2. A non-numeric or out-of-range path returns
        /// an empty string. In quoted mode the outer quotes are stripped and doubled quotes are
        /// collapsed, so "a""b" with its quotes reads as a"b.
        /// </summary>
        public override string GetValueAtPath(string path)
        {
            string temppath = path.Replace(@"[", "").Replace(@"]", "");
            int intLocation = -1;
            if (!int.TryParse(temppath, out intLocation)) intLocation = -1;
            if (intLocation > -1 && intLocation <= this.Values.Count - 1)
            {
                if (ContainsQuotes)
                {
                    string value = Values[intLocation];
                    if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    return value.Replace("\"\"", "\"");
                }
                return this.Values[intLocation];
            }
            return "";
        }

        /// <summary>
        /// Out-of-range or non-numeric paths are ignored; writes never append a field.
        /// </summary>
        public override void SetValueAtPath(string toPath, string fromValue)
        {
            string temppath = toPath.Replace(@"[", "").Replace(@"]", "");
            int intLocation = -1;
            if (!int.TryParse(temppath, out intLocation)) intLocation = -1;
            if (intLocation > -1 && this.Values.Count - 1 >= intLocation)
            {
                if (this.ContainsQuotes)
                {
                    this.Values[intLocation] = "\"" + fromValue.Replace("\"", "\"\"") + "\"";
                }
                else
                {
                    //PFE-499
                    if (fromValue.Contains(this.delimiter) || fromValue.Contains(@"""""") || fromValue.Contains(@""""))
                    {
                        this.Values[intLocation] = "\"" + fromValue.Replace("\"", "\"\"") + "\"";
                        ContainsQuotes = true;
                    }
                    else
                    {
                        this.Values[intLocation] = fromValue;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the value raw, with no quoting or escaping, whatever ContainsQuotes says.
        /// </summary>
        public override void SetStructureAtPath(string toPath, string fromValue)
        {
            string temppath = toPath.Replace(@"[", "").Replace(@"]", "");
            int intLocation = -1;
            if (!int.TryParse(temppath, out intLocation)) intLocation = -1;
            if (intLocation > -1 && this.Values.Count - 1 >= intLocation)
            {
                this.Values[intLocation] = fromValue;
            }
        }

        public override MessageTypes MessageType
        {
            get
            {
                return MessageTypes.CSV;
            }
        }

        public override IMessageTypeOptions MessageTypeOptions
        {
            get
            {
                return this._messageTypeOptions;
            }

        }


        #endregion
    }
}
