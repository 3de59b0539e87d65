using GenericMessagingAddin.Model;
using System.Threading;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Notify
{
    /// <summary>
    /// Displays a message by notifying the user.
    /// </summary>
    public interface INotificationDisplayAgent
    {
        /// <summary>
        /// Sends a notification to the user.
        /// </summary>
        /// <param name="message">The messaging content to notify the user about</param>
        /// <param name="cancelToken">The cancellation token to stop the notification process</param>
        /// <returns> The result of the attempt to notify the user </returns>
        Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken);
    }
}
