/*
 * Stores key/value resources tied to a message id and resource type in a shared SQLite table. The
 * repository builds a ResourceItem from the caller's values on add and passes removal by message
 * id to the table. The two read methods catch any exception, log it and return an empty list,
 * while add and remove let exceptions from the table reach the caller.
 */
using GenericMessagingAddin.Services.Repositories.SQLite;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Resources
{
    /// <summary>
    /// Get-only properties that are set only in the constructor, so an item cannot be changed after
    /// it is built.
    /// </summary>
    public struct ResourceItem
    {
        /// <summary>
        /// The resource type comes before key and value in the parameters, unlike the order in
        /// which the properties are declared.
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

    public class MessageResourceRepository : IMessageResourcesAgent
    {
        private MessageResourceTable _resourceTable = null;
        
        public MessageResourceRepository()
        {
            Initialize();
        }

        /// <summary>
        /// Callers pass plain values, and the item is built here before being handed to the table.
        /// </summary>
        public bool AddToResource(Guid messageId, ResourceType type, string key, string value)
        {
            ResourceItem resourceItem = new ResourceItem(messageId, type, key, value);
            return _resourceTable.AddToResource(resourceItem);
        }

        public IEnumerable<ResourceItem> GetAllResources()
        {
            // Starting with an empty list means a failed query returns an empty sequence, never
            // null.
            IEnumerable<ResourceItem> list = new List<ResourceItem>();
            try
            {
                list = _resourceTable.GetAllResources();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("MessageResourceRepository : Message resources not retrived by GetAllResources. ErrMsg:" + e.Message);
            }

            return list;
        }

        public IEnumerable<ResourceItem> GetResource(Guid messageId)
        {
            // Same pattern as GetAllResources: on failure the empty list is returned and the error
            // is logged.
            IEnumerable<ResourceItem> list = new List<ResourceItem>();
            try
            {
                list = _resourceTable.GetResources(messageId);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("MessageResourceRepository : Message resources not retrived by GetResource using messageId. ErrMsg:" + e.Message);
            }

            return list;
        }

        /// <summary>
        /// Only the message id is passed; no type or key narrows what the table removes.
        /// </summary>
        public bool RemoveFromResource(Guid messageId)
        {
            return _resourceTable.RemoveFromResource(messageId);
        }

        #region Private Methods
        
        private void Initialize()
        {
            // The table object is shared through GetInstance, and CreateTable runs on every
            // construction before the table is used.
            _resourceTable = MessageResourceTable.GetInstance();
            _resourceTable.CreateTable();

            LogUtil.Logger.Info("MessageResourceRepository : Action history has sucessfully initialized.");
        }

        #endregion
    }
}
