/*
 * Holds the settings for a timer receiver: the interval, the iteration count and several
 * processing flags. It also holds a transformer identifier and a lazily built dictionary of
 * variables. Its overrides return fixed type-name strings and a summary built from the interval.
 */
using DravaZo.Dialogs;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings.Transformers;
using Newtonsoft.Json;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class TimerReceiverSetting : ReceiverSetting, ITimerReceiverSetting
    {
        /// <summary>
        /// The constructor sets Iterations to 1. The DefaultValue attribute only describes that
        /// default, so this assignment is what gives new instances the value.
        /// </summary>
        public TimerReceiverSetting()
            : base()
        {
            MessageType = DravaZo.Functions.MessageTypes.Text;
            Iterations = 1;
        }

        /// <summary>
        /// With Include, Json.NET writes and reads Interval even when it equals a default value,
        /// whatever the serializer-wide setting. It starts at 10 seconds.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public TimeSpan Interval { get; set; } = new TimeSpan(0, 0, 10);

        public override string Details
        {
            get
            {
                // TotalSeconds is a double, so a 10-second interval gives "Timer 10 seconds" and a
                // 2.5-second interval gives "Timer 2.5 seconds".
                return "Timer " + this.Interval.TotalSeconds + " seconds";
            }
        }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditTimerReceiverSetting";
            }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.Timer";
            }
        }

        /// <summary>
        /// This is the backing field for Transformers and starts as Guid.Empty.
        /// </summary>
        private System.Guid transformers = System.Guid.Empty;

        public bool EndAfterProcessing { get; set; }

        [System.ComponentModel.DefaultValue(1)]
        public int Iterations { get; set; }

        public bool FilterIfAnyActivityIsFiltered { get; set; }

        public override string ConnectionTypeName
        {
            get { return "Timer"; }
        }

		public bool ExecutePostProcess { get; set; } = true;
		private Dictionary<string, IVariableCreator> variables;
		/// <summary>
		/// The dictionary is built on the first call and cached. Every later call returns that same
		/// mutable instance, so changes made by callers persist. It starts with one entry,
		/// "PostExecutionFilter", whose initial value is "false".
		/// </summary>
		public Dictionary<string, IVariableCreator> GetVariables()
		{
			if (variables == null)
			{
				variables = new Dictionary<string, IVariableCreator>();
				variables["PostExecutionFilter"] = new VariableCreator("PostExecutionFilter", "false", true, VariableTypes.System);
			}
			return variables;
		}

		#region ISettingWithTransformers
		public Guid Transformers { get { return transformers; } set { transformers = value; } }

        [DravaZo.Integrations.AiIgnore]
        public bool TransformersNotAvailable { get; set; }
		#endregion
	}
}
