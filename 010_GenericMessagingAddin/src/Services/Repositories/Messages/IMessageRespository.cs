using GenericMessagingAddin.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Repositories.Messages
{
    /// <summary>
    /// The repository agent that handles message and file access.
    /// </summary>
    public interface IMessageRespository
    {
        /// <summary>
        /// Gets all messages from storage.
        /// </summary>
        /// <returns>An enumerable list of valid messages or an empty collection if no messages are available</returns>
        Task<IEnumerable<Message>> GetAllMessagesAsync();

        /// <summary>
        /// Gets a single specific message from storage.
        /// </summary>
        /// <param name="messageId">The id of the message to retrieve</param>
        /// <returns>The message or null if the message was not found</returns>
        Task<Message> GetMessageAsync(Guid messageId);

        /// <summary>
        /// Adds a file containing a message to storage.
        /// </summary>
        /// <param name="file">The file to move to storage</param>
        /// <param name="newFileName">Optional parameter to change the filename</param>
        /// <returns>True if the file was added successfully </returns>
        Task<bool> AddMessageFileAsync(FileInfo file, string newFileName = "");

        /// <summary>
        /// Removes a message from storage.
        /// </summary>
        /// <param name="messageId">The message to remove from storage</param>
        /// <returns>True if the message was successfully removed from storage</returns>
        Task<bool> RemoveMessageAsync(Guid messageId);

        /// <summary>
        /// Adds a file containing a message digest to storage.
        /// </summary>
        /// <param name="file">The file to move to storage</param>
        /// <returns>True if the file was added successfully</returns>
        Task<bool> AddDigestFileAsync(FileInfo file);

        /// <summary>
        /// Removes a digest from storage.
        /// </summary>
        /// <param name="digestId">The digest to remove from storage</param>
        /// <returns>True if the digest was removed successfully</returns>
        Task<bool> RemoveDigestAsync(Guid digestId);
    }
}
