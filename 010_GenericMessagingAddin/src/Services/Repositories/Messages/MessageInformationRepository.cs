/*
 * Stores message information records, each holding a message id, association, friendly name,
 * priority and preference type, in a shared SQLite-backed table. The repository passes every call
 * straight to that table, and it makes sure the table exists when the repository is constructed.
 */
using GenericMessagingAddin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities;
using System;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    /// <summary>
    /// A value type, so items passed in or returned are copies; changing one does not change the
    /// stored record.
    /// </summary>
    public struct MessageInformationItem
    {
        #region Constructors

        /// <summary>
        /// In the parameters, priority comes before preferenceType, so positional callers must keep
        /// that order.
        /// </summary>
        public MessageInformationItem(Guid messageId, string association, string friendlyName, string priority, string preferenceType)
        {
            MessageId = messageId;
            Association = association;
            FriendlyName = friendlyName;
            Priority = priority;
            PreferenceType = preferenceType;
        }

        #endregion

        public Guid MessageId { get; set; }
        public string Association { get; set; }
        public string FriendlyName { get; set; }
        public string PreferenceType { get; set; }
        public string Priority { get; set; }
    }

    public class MessageInformationRepository : IMessageInformationAgent
    {
        private MessageInformationTable _messageInformationTable = null;
        /// <summary>
        /// Each construction runs Initialize, which creates the table before any member can use it.
        /// </summary>
        public MessageInformationRepository()
        {
            Initialize();
        }
        public bool AddToInformation(MessageInformationItem item)
        {
            return _messageInformationTable.AddToInformation(item);
        }

        public System.Collections.Generic.IEnumerable<MessageInformationItem> GetAllMessageInformation()
        {
            return _messageInformationTable.GetAllMessageInformation();
        }

        /// <summary>
        /// Filters on message id and association together; the result is whatever the table returns
        /// for that pair.
        /// </summary>
        public System.Collections.Generic.IEnumerable<MessageInformationItem> GetMessageInformation(Guid messageId, string association)
        {
            return _messageInformationTable.GetMessageInformation(messageId, association);
        }

        /// <summary>
        /// The record is chosen by the same pair of message id and association used in
        /// GetMessageInformation.
        /// </summary>
        public bool RemoveInformation(Guid messageId, string association)
        {
            return _messageInformationTable.RemoveInformation(messageId, association);
        }

        #region Private Method

        private void Initialize()
        {
            // GetInstance gives a table object shared with other users, while CreateTable runs
            // again for each new repository.
            _messageInformationTable = MessageInformationTable.GetInstance();
            _messageInformationTable.CreateTable();

            LogUtil.Logger.Info("MessageInformationRepository : Message information has successfully initialized.");
        }

        #endregion
    }
}
