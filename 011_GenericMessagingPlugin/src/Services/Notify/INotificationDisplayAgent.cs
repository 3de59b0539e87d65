using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;

namespace GenericMessagingPlugin.Services.Notify
{ 
	/// <summary>
	/// NotificationDisplayAgent is responsible for displaying a message to the user, then reporting back
	/// the result of that effort.
	/// </summary>
	public interface INotificationDisplayAgent
	{
		/// <summary>
		/// Displays a message.
		/// </summary>
		/// <param name="message">The message to display.</param>
		/// <param name="cancelToken">Cancels the call to DisplayMessageAsync if the message expires or is cancelled by another Add call.</param>
		/// <returns>A task that represents the asynchronous operation. .</returns>
		Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken);
	}
}
