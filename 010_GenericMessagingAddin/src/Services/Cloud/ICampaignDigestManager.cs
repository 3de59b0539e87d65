using GenericMessagingAddin.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Cloud
{
    /// <summary>
    /// GetAllMessagesAsync may return null rather than an empty collection.
    /// IMessageRespository.GetAllMessagesAsync instead promises an empty collection when nothing is
    /// stored.
    /// </summary>
    public interface ICampaignDigestManager
    {
        /// <summary>
        /// Retrieve all message in the cached digest
        /// </summary>
        /// <returns>The collection of messages or null if a collection is not available at om cached digest</returns>
        Task<IEnumerable<Message>> GetAllMessagesAsync();

        /// <summary>
        /// Retrieve a specific message from the cached digest
        /// </summary>
        /// <param name="messageId">The id or guid of the message</param>
        /// <returns></returns>
        Task<Message> GetMessageAsync(Guid messageId);
    }
}
