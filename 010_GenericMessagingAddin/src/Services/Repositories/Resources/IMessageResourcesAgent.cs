using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Resources
{
    /// <summary>
    /// This agents provides the added information for a given message.
    /// </summary>
    public interface IMessageResourcesAgent
    {
        /// <summary>
        /// Gets all resources available.
        /// </summary>
        /// <returns>An enumerable collection of resources</returns>
        IEnumerable<ResourceItem> GetAllResources();

        /// <summary>
        /// Gets all the resources associated with a given message.
        /// </summary>
        /// <param name="messageId">The ID of the associated messageId</param>
        /// <returns>An enumerable collection of resources</returns>
        IEnumerable<ResourceItem> GetResource(Guid messageId);
    }
}
