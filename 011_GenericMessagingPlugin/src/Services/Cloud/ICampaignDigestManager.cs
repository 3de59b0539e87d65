using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;

namespace GenericMessagingPlugin.Services.Cloud
{
	/// <summary>
	/// Interface for fetching campaign messages from Message CMS, then adding them to MessageRepository.
	/// </summary>
	public interface ICampaignDigestManager
	{
		/// <summary>
		/// Fetches and adds all messages to MessageRepository.
		/// </summary>
		/// <returns>
		/// A task that represents the asynchronous operation.  If the cms call fails or get unexpected data then this
		/// will return an empty list.  Other success or failure scenarios are logged.
		/// </returns>
		Task<IEnumerable<Message>> GetAllMessagesAsync();

		/// <summary>
		/// Fetches a message from Message CMS.
		/// </summary>
		/// <param name="messageId">The id of the message.</param>
		/// <returns>
		/// A task that represents the asynchronous operation.  If the cms call fails or it doesn't get unexpected data then
		/// this will return null.  Other success or failure scenarios are logged.
		/// </returns>
		Task<Message> GetMessageAsync(Guid messageId);
	}
}
