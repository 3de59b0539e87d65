/*
 * Defines the XML shape of a toast notification and a repository for web-app notifications kept in
 * a shared SQLite table. The toast classes map to a toast root with launch and activationType
 * attributes, a visual binding holding text lines and a group/subgroup text, and a wrapped list of
 * actions. The repository treats the message id as the key. Adding an id that already exists
 * updates that notification, and marking as read or deleting works on lists of ids. Notifications
 * can be read back by read state, filtered for expiry, or counted.
 */
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace GenericMessagingAddin.Services.Repositories.NotificationCenter
{
    /// <summary>
    /// When serialized, this gives &lt;toast launch=".."
    /// activationType=".."&gt;&lt;visual&gt;&lt;binding&gt;&lt;text/&gt;..&lt;group&gt;&lt;subgroup&gt;&lt;text/&gt;&lt;/subgroup&gt;&lt;/group&gt;&lt;/binding&gt;&lt;/visual&gt;&lt;actions&gt;&lt;action
    /// .../&gt;&lt;/actions&gt;&lt;/toast&gt;.
    /// </summary>
    [XmlRoot(ElementName = "toast")]
    public class Toast
    {
        [XmlElement(ElementName = "visual")]
        public TemplateDataVisual Visual;
        [XmlAttribute("launch")]
        public string Launch;
        [XmlAttribute("activationType")]
        public string ActivationType;
        /// <summary>
        /// The array is written inside an &lt;actions&gt; element, with one &lt;action&gt; element
        /// for each entry.
        /// </summary>
        [XmlArray("actions")]
        [XmlArrayItem("action")]
        public TemplateDataActions[] Actions;
    }

    public class TemplateDataActions
    {
        /// <summary>
        /// The property is named Type, but it is written as the activationType attribute of each
        /// action.
        /// </summary>
        [XmlAttribute("activationType")]
        public string Type { get; set; }
        [XmlAttribute("content")]
        public string Content { get; set; }
        [XmlAttribute("arguments")]
        public string Arguments { get; set; }
    }

    public class TemplateDataVisual
    {
        [XmlElement(ElementName = "binding")]
        public Binding Binding { get; set; }
    }

    public class Binding
    {
        /// <summary>
        /// Using XmlElement on a list writes each string as its own sibling &lt;text&gt; element,
        /// with no wrapper element.
        /// </summary>
        [XmlElement(ElementName = "text")]
        public List<string> Texts { get; set; }
        [XmlElement(ElementName = "group")]
        public Group Group { get; set; }
    }

    public class Group
    {
        [XmlElement(ElementName = "subgroup")]
        public SubGroup SubGroup { get; set; }
    }

    public class SubGroup
    {
        [XmlElement(ElementName = "text")]
        public string Text { get; set; }
    }


    public class WebAppNotificationRepository
    {
        private WebAppNotificationTable _notificationTable = null;

        public WebAppNotificationRepository()
        {
            Initialize();
        }

        #region Public methods
        /// <summary>
        /// Works as an upsert keyed by MessageId: an existing id is updated in place instead of
        /// being added a second time.
        /// </summary>
        public bool AddNotification(WebAppNotification notification)
        {
            if (_notificationTable.ExistsNotifications(notification.MessageId))
            {
                return UpdateNotification(notification);
            }
            
            return _notificationTable.AddNotification(notification);
        }

        /// <summary>
        /// Every id is tried even after one fails; the result is false if any update failed, and
        /// true for an empty list.
        /// </summary>
        public bool SetNotificationToRead(IEnumerable<Guid> messageIds)
        {
            bool result = true;

            messageIds.ToList().ForEach(mId => 
            {
                if(!_notificationTable.SetNotificationToRead(mId))
                {
                    result = false;
                }
            });

            return result;
        }

        public IEnumerable<WebAppNotification> GetNotification(bool? read)
        {
            return _notificationTable.GetNotifications(read);
        }

        /// <summary>
        /// Loads all notifications and filters them in memory with IsExpired; the Where runs only
        /// when the result is enumerated.
        /// </summary>
        public IEnumerable<WebAppNotification> GetExpiredNotification()
        {
            return _notificationTable.GetNotifications(null).Where(x => x.IsExpired());
        }

        //return all(null), read(true), or unread(false) notification number
        public int GetNotificationCount(bool? read = null)
        {
            return _notificationTable.GetNotificationCount(read);
        }

        //delete some notifications due to user deleted it from web app
        public bool DeleteNotifications(IEnumerable<Guid> messageIds)
        {
            bool result = true;

            // Ids that are not found only log a warning and leave the result true; only a failed
            // delete of an existing id makes it false.
            foreach (var mId in messageIds)
            {
                if (_notificationTable.ExistsNotifications(mId))
                {
                    if (!_notificationTable.DeleteNotification(mId))
                        result = false;
                }
                else
                {
                    LogUtil.Logger.Warn("WebAppNotificationRepository : notification id to delete not found");
                }
            }

            return result;
        }

        #endregion

        #region Private methods
        private bool UpdateNotification(WebAppNotification notification)
        {
            return _notificationTable.UpdateNotification(notification);
        }

        private void Initialize()
        {
            // The table object is shared through GetInstance, and CreateTable runs each time a
            // repository is built, before any other call uses the table.
            _notificationTable = WebAppNotificationTable.GetInstance();
            _notificationTable.CreateTable();

            LogUtil.Logger.Info("WebAppNotificationRepository : Notification has sucessfully initialized.");
        }

        #endregion
    }
}
