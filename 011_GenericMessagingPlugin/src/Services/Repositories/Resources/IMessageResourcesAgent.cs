/*
 * Wraps the MessageResourceTable returned by its GetInstance in a public repository that reads and
 * writes ResourceItem values, each pairing a message Guid with a ResourceType, a key and a value.
 * Construction fetches the table and calls its CreateTable before any other member can run. Writes
 * and removals pass straight through to the table. Both reads catch any exception, log it and
 * return an empty list instead.
 */
using System;
using System.Collections.Generic;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.Resources
{
    /// <summary>
    /// Resource item to be used by Repository to do data operations
    /// </summary>
    public struct ResourceItem
    {
        /// <summary>
        /// Parameters arrive as id, type, key, value and are stored in get-only properties, so an
        /// item cannot change once built.
        /// </summary>
        public ResourceItem(Guid messageId, ResourceType type, string resourceKey, string resouceValue)
        {
            MessageId = messageId;
            Key = resourceKey;
            Value = resouceValue;
            Type = type;
        }

        public Guid MessageId { get; }
        public string Key { get; }
        public string Value { get; }
        public ResourceType Type { get; }
    }

    /// <summary>
    /// Message resources information to datastore
    /// </summary>
    public class MessageResourceRepository : IMessageResourcesAgent
    {
        /// <summary>
        /// Assigned once in Initialize and used by every method afterwards.
        /// </summary>
        private SQLite.MessageResourceTable _resourceTable;

        /// <summary>
        /// Data access to Message Resources.
        /// </summary>
        public MessageResourceRepository()
        {
            Initialize();
        }

        /// <summary>
        /// Initial connection to database and create table if not already
        /// </summary>
        private void Initialize()
        {
            //Created table if not already created.
            _resourceTable = SQLite.MessageResourceTable.GetInstance();
            // There is no surrounding catch, so an exception here escapes the constructor and no
            // repository is created.
            _resourceTable.CreateTable();
            Logger.Log(Logger.LogSeverity.Debug, "MessageResourceRepository : Action history has sucessfully initialized.");
        }

        public bool AddToResource(Guid messageId, ResourceType type, string key, string value)
        {
            var resourceItem = new ResourceItem(messageId, type, key, value);

            // Not wrapped in try/catch, so failures from the table reach the caller.
            return _resourceTable.AddToResource(resourceItem);
        }

        public IEnumerable<ResourceItem> GetAllResources()
        {
            // Starts as an empty list so a failed read yields an empty sequence, never null.
            IEnumerable<ResourceItem> transactionItems = new List<ResourceItem>();
            try
            {
                transactionItems = _resourceTable.GetAllResources();                
            }
            catch(Exception ex)
            {
                Logger.Log(ex, "MessageResourceRepository : Message resources not retrived by GetAllResources.");
            }
            return transactionItems;
        }

        public IEnumerable<ResourceItem> GetResource(Guid messageId)
        {
            IEnumerable<ResourceItem> transactionItems = new List<ResourceItem>();
            try
            {
                transactionItems = _resourceTable.GetResources(messageId);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageResourceRepository : Message resources not retrived by GetResource using messageId.");
            }
            return transactionItems;
        }

        public bool RemoveFromResource(Guid messageId)
        {
            return _resourceTable.RemoveFromResource(messageId);
        }
    }
}
