using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    /// <summary>
    /// A repository agent that keeps track of upper-level information that is asociated with a message.
    /// </summary>
    interface IMessageInformationAgent
    {
        /// <summary>
        /// Adds a generic piece of information asociated with a message.
        /// </summary>
        /// <param name="item">Any <see cref="MessageInformationItem"/> item</param>
        /// <returns></returns>
        bool AddToInformation(MessageInformationItem item);

        /// <summary>
        /// Retrieves all message information.
        /// </summary>
        /// <returns>An enumerable collection of <see cref="MessageInformationItem"/></returns>
        IEnumerable<MessageInformationItem> GetAllMessageInformation();

        /// <summary>
        /// Retrieves message information for a given message.
        /// </summary>
        /// <param name="messageId">The id of the messages that the information is from.</param>
        /// <param name="association">The type of the information the get, can be used as a filter.</param>
        /// <returns></returns>
        IEnumerable<MessageInformationItem> GetMessageInformation(Guid messageId, string association);

        /// <summary>
        /// Removes all information of a given type for a given message.
        /// </summary>
        /// <param name="messageId">The id of the message that the information is from.</param>
        /// <param name="association">The type of the informaiton to remove.</param>
        /// <returns>True of the removal of the information succeeded.</returns>
        bool RemoveInformation(Guid messageId, string association);
    }
}
