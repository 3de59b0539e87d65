using System;
using System.Collections.Generic;


namespace GenericMessagingAddin.Services.Repositories.Transaction
{
    /// <summary>
    /// A repository agent that records and maintains a transactional history of a given message.
    /// </summary>
    public interface IMessageTransactionAgent
    {
        /// <summary>
        /// Gets all of the history earilier than a given datetime asociated with a message.
        /// </summary>
        /// <param name="messageId">The ID of message to get the history from</param>
        /// <returns>An enumerable collection of transaction history items</returns>
        IEnumerable<TransactionItem> GetHistory(Guid messageId);

        /// <summary>
        /// Gets all of the history earilier than a given datetime asociated with a message and is also of a given type.
        /// </summary>
        /// <param name="messageId">The ID of message to get the history from</param>
        /// <param name="type">The <see cref="TransactionType"/> type to filter on</param>
        /// <returns>An enumerable collection of transaction history items</returns>
        IEnumerable<TransactionItem> GetHistory(Guid messageId, TransactionType type);

        /// <summary>
        /// Gets all of the transactional histories.
        /// </summary>
        /// <returns>An enumerable collection of transactions</returns>
        IEnumerable<TransactionItem> GetAllHistory();

        /// <summary>
        /// Records a transactional history item for a given message.
        /// </summary>
        /// <param name="messageId">The messageId to record</param>
        /// <param name="type">The type of transaction to record</param>
        /// <returns>True if the transaction was recorded successfully</returns>
        bool RecordTransaction(Guid messageId, TransactionType type);

        /// <summary>
        /// Gets all of the history points for a particular category.
        /// </summary>
        /// <param name="categoryId">The ID of the category to get history for</param>
        /// <param name="type">The <see cref="TransactionType"/> type to filter on</param>
        /// <param name="timespan">The <see cref="TimeSpan"/> to count as how far to go back expressed in TimeSpan from now.</param>
        /// <returns>An enumerable collection of transactions</returns>
        IEnumerable<TransactionItem> GetHistoryForCategory(string categoryId, TransactionType type, TimeSpan timespan);

        /// <summary>
        /// Gets the latest message displayed time. 
        /// </summary>
        /// <returns>Returns the time the most recently displayed message was displayed.</returns>
        DateTime GetLatestDisplayedTime();
    }
}
