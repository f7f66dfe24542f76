/*
 * Stores the configuration of a receiver, the entry point that hands incoming messages to an
 * ordered list of activities. It holds GUID references to a filter setting, a variable-transformer
 * setting and the activity settings, along with the message type, its options and a sample of the
 * incoming message. The Get*Instances methods resolve those GUIDs in the same way: an edited copy
 * in settingsBeingEdited comes first, then the FunctionHelpers lookup. GetChildSettingInstances
 * adds only the filter and activity instances to the base list.
 * Setting.GetAllActivitiesAtRootLevel and GetAllSettingInstances read Activities, Filters and
 * VariableTransformers through the interfaces.
 */
using DravaZo.Functions;
using DravaZo.Integrations;
using DravaZo.Workflow;
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class ReceiverSetting : Setting, IReceiverSetting
    {
        private Guid filters = Guid.Empty;
        /// <summary>
        /// Starts as an empty list so GetActivityInstances can enumerate a new receiver straight
        /// away. The order of ids is the order of the flow.
        /// </summary>
        private List<Guid> activities = new List<Guid>();
        private Guid varaibleTransformers = Guid.Empty;
        private bool addIncomingMessageToCurrentTab;

        public override string ConnectionTypeName
        {
            get
            {
                return "Receiver";
            }
        }

        public Guid Filters
        {
            get { return filters; }
            set { filters = value; }
        }

        public List<Guid> Activities
        {
            get { return activities; }
            set { activities = value; }
        }

        [AiIgnore]
        public virtual bool FiltersNotAvailable { get; set; }

        [AiIgnore]
        public Guid VariableTransformers
        {
            get { return varaibleTransformers; }
            set { varaibleTransformers = value; }
        }

        [AiIgnore]
        public virtual bool VariableTransformersNotAvailable { get; set; }

        [AiIgnore]
        public virtual bool DisableNotAvailable { get; set; }
        public bool Disabled { get; set; } = false;

        [AiIgnore]
        [DefaultValue(true)]
        public bool AddIncomingMessageToCurrentTab { get => addIncomingMessageToCurrentTab; set => addIncomingMessageToCurrentTab = value; }
        /// <summary>
        /// DateTime.MinValue is the starting value until a modification time is assigned.
        /// </summary>
        [AiIgnore]
        public DateTime LastModified { get; set; } =DateTime.MinValue;
        [AiDescription("Message types must be either 1,4,5,11,13,14 (1=HL7, 4=XML, 5=CSV, 4=SQL, 11=JSON, 13=JSON, 14=Binary). Any delimited message type should use 5. FHIR is JSON.")]

        public MessageTypes MessageType { get; set; }
        [AiDescription("Normally ommitted.  Only used if the message is a CSV and that and if it has a header row that should be skipped, or uses a delimiter other than ','")]
        [AiExample(@"""MessageTypeOptions"": {
        ""$type"": ""DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption, WelleDor"",
        ""HasHeader"": true,
        ""Delimiter"": ""|""
      },")]

        public IMessageTypeOptions MessageTypeOptions { get; set; }
        [AiDescription("Any sample of the incoming message should added here to help with binding.")]
        public string ReceivedMessageTemplate { get; set; }

        /// <summary>
        /// The getter falls back to Name for both null and empty. For example, with Name "Lab feed"
        /// and no pattern set, the getter returns "Lab feed", and assigning "" returns to that
        /// fallback.
        /// </summary>
        private string workflowPatternName = "";
        public string WorkflowPatternName
        {
            get
            {
                if (string.IsNullOrEmpty(workflowPatternName))
                    return Name;
                else
                    return workflowPatternName;
            }

            set
            {
                workflowPatternName = value;
            }
        }

        /// <summary>
        /// Returns at most one instance. The edited copy takes precedence over the stored setting,
        /// and the list is empty when neither source resolves Filters.
        /// </summary>
        public List<ISetting> GetFilterInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> list = new List<ISetting>();
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(Filters))
            {
                list.Add(settingsBeingEdited[Filters]);
            } else
            {
                ISetting filterSetting = FunctionHelpers.GetFilterSettingById(Filters);
                if (filterSetting != null)
                    list.Add(filterSetting);
            }
            return list;
        }

        /// <summary>
        /// Uses the same precedence as GetFilterInstances but looks up VariableTransformers.
        /// GetChildSettingInstances does not call this method.
        /// </summary>
        public List<ISetting> GetVariableTransformerInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> list = new List<ISetting>();
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(VariableTransformers))
            {
                list.Add(settingsBeingEdited[VariableTransformers]);
            }
            else
            {
                ISetting transfomerSetting = FunctionHelpers.GetTransformerSettingById(VariableTransformers);
                if (transfomerSetting != null)
                    list.Add(transfomerSetting);
            }
            return list;
        }

        /// <summary>
        /// Resolves each id in Activities in order. Ids that neither source finds are skipped, so
        /// for example [A, B, C] with B unresolved gives [A, C]. A repeated id gives a repeated
        /// instance.
        /// </summary>
        public List<ISetting> GetActivityInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> list = new List<ISetting>();
            foreach (Guid id in Activities)
            {
                if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(id))
                {
                    list.Add(settingsBeingEdited[id]);
                }
                else
                {
                    ISetting setting = FunctionHelpers.GetActivitySettingById(id);
                    if (setting != null)
                        list.Add(setting);
                }
            }
            return list;
        }


        protected ReceiverSetting() : base()
        {
        }

        /// <summary>
        /// The children come in this order: base children, then the filter, then the activities in
        /// flow order.
        /// </summary>
        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> children = base.GetChildSettingInstances(settingsBeingEdited);
            children.AddRange(GetFilterInstances(settingsBeingEdited));
            children.AddRange(GetActivityInstances(settingsBeingEdited));
            return children;
        }
    }
}
