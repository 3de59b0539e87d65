/*
 * Gives access to stored message information records by passing every call to a
 * MessageInformationTable instance. The constructor gets that instance from
 * MessageInformationTable.GetInstance and calls CreateTable before any add, query or remove call
 * can reach it. Each public method then forwards its arguments and returns the table's result
 * unchanged.
 */
using System;
using System.Collections.Generic;
using GenericMessagingPlugin.Services.Repositories.SQLite;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.Messages
{
    /// <summary>
    /// Value type for one message-information record; assigning or returning it copies all five
    /// values.
    /// </summary>
    public struct MessageInformationItem
    {
        /// <summary>
        /// Parameters take Priority before PreferenceType, which is the reverse of the property
        /// order below, so positional callers must follow this signature.
        /// </summary>
        public MessageInformationItem(Guid MessageId,  string Association, string FriendlyName, string Priority, string PreferenceType) {
            this.MessageId = MessageId;
            this.Association = Association;
            this.FriendlyName = FriendlyName;
            this.Priority = Priority;
            this.PreferenceType = PreferenceType;
        }

        public Guid MessageId { get; set; }

        public string Association { get; set; }
        
        public string FriendlyName { get; set; }

        public string PreferenceType { get; set; }

        public string Priority { get; set; }
    }

    public class MessageInformationRepository : IMessageInformationAgent
    {
        private MessageInformationTable _messageInformationTable;

        public MessageInformationRepository() 
        {
            // The forwarding methods use _messageInformationTable without a null check, so
            // Initialize must run here before any of them.
            Initialize();
        }

        //Initialize sqlite table & create it if not exist.
        private void Initialize()
        {
            _messageInformationTable = MessageInformationTable.GetInstance(); 
            _messageInformationTable.CreateTable();
            
            Logger.Log(Logger.LogSeverity.Info, $"{nameof(MessageInformationRepository)} : Message information has sucessfully initialized.");
        }

        public bool AddToInformation(MessageInformationItem item) => _messageInformationTable.AddToInformation(item);

        public IEnumerable<MessageInformationItem> GetAllMessageInformation() => _messageInformationTable.GetAllMessageInformation();
        
        /// <summary>
        /// Lookup uses both the message id and the association, so one message can have several
        /// records, one per association.
        /// </summary>
        public IEnumerable<MessageInformationItem> GetMessageInformation(Guid messageId, string association) => _messageInformationTable.GetMessageInformation(messageId, association);
        
        public bool RemoveInformation(Guid messageId, string association) => _messageInformationTable.RemoveInformation(messageId, association);
    }
}
