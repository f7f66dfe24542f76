using System;

namespace DravaZo.Notifications
{
    /// <summary>
    ///     Sealed class for a simple thread-safe singleton pattern.
    /// </summary>
    public sealed class NotificationsManager
    {
        /// <summary>
        ///     Ensures singleton is thread-safe, but don't want marginal performance drag from locking.
        /// </summary>
        private static volatile NotificationsManager instance;
        /// <summary>
        ///     Used for sync locking singleton instance.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        ///     Defined as a private so it can't ever be newed externally.
        /// </summary>
        private NotificationsManager()
        {
        }

        /// <summary>
        /// The singleton instance.
        /// </summary>
        public static NotificationsManager Instance
        {
            get
            {
                if (instance == null)
                    lock (syncRoot)
                        if (instance == null)
                            instance = new NotificationsManager();
                return instance;
            }
        }

        public Action<string, Guid, bool, string> CreateNotificationMethod;


        public void CreateNotification(string text)
        {
            CreateNotification(text, "");
        }
        public void CreateNotification(string text, string uniquenessCode)
        {
            if (CreateNotificationMethod == null)
            {
                Log.Instance.Info("Notifications are Integration Host only. " + text);
                return;
            }
            CreateNotificationMethod(text, Guid.Empty, false, uniquenessCode);
        }
        public void CreateNotification(string text, Guid workflowId, string uniquenessCode)
        {
            if (CreateNotificationMethod == null)
            {
                Log.Instance.Info("Notifications are Integration Host only. " + text);
                return;
            }
            CreateNotificationMethod(text, workflowId, false, uniquenessCode);
        }
        public void CreateNotification(string text, Guid workflowId, bool critical, string uniquenessCode)
        {
            if (CreateNotificationMethod == null)
            {
                Log.Instance.Info("Notifications are Integration Host only. " + text);
                return;
            }
            CreateNotificationMethod(text, workflowId, critical, uniquenessCode);
        }
    }
}
