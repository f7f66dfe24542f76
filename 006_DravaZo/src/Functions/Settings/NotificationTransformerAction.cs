/*
 * Turns an incoming value into a dashboard notification. SetTheToValue passes the value, the
 * workflow instance Id, the Critical flag and a fixed source label to the NotificationsManager
 * singleton. Prepare does nothing. ToSetting and ToDirection raise property-changed notifications
 * when set, but nothing in this class reads them.
 */
using DravaZo.Integrations;
using DravaZo.Notifications;
using System;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.Settings
{
    [AiDescription("Notify the Dashboard user to something.  FromPath contains the messag to the user.")]
    [Serializable()]
    public class NotificationTransformerAction : TransformerAction
    {
        Guid toSetting;
        MessageSourceDirection toDirection;

        public override string ToString()
        {
            return "Notification";
        }

        public Guid ToSetting
        {
            get { return toSetting; }
            set { toSetting = value; NotifyPropertyChanged(nameof(ToSetting)); }
        }

        public MessageSourceDirection ToDirection
        {
            get { return toDirection; }
            set { toDirection = value; NotifyPropertyChanged(nameof(ToDirection)); }
        }

        /// <summary>
        /// Passed unchanged as the critical flag of every notification this action creates.
        /// </summary>
        public bool Critical { get; set; }

        public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            // Runs once per SetTheToValue call, so two calls with the same text create two
            // notifications; nothing here filters repeats.
            NotificationsManager.Instance.CreateNotification(fromValue, workflowInstance.Id, Critical, "NotificationTransformer");
        }

        [Newtonsoft.Json.JsonIgnore]
        public override string TransformerName => "Notification";

        public override void Prepare(WorkflowInstance workflowInstance)
        {
        }
    }
}
