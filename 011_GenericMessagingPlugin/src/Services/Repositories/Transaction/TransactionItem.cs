using System;

namespace GenericMessagingPlugin.Services.Repositories.Transaction
{
    /// <summary>
    /// Immutable value. default(TransactionItem) has Guid.Empty, DateTime.MinValue and the enum's
    /// zero value.
    /// </summary>
    public struct TransactionItem
    {
        public TransactionItem(TransactionType Action, Guid MessageId, DateTime Occurance)
        {
            // The parameter named Action sets Type.
            this.Type = Action;
            this.MessageId = MessageId;
            this.Occurance = Occurance;
        }

        /// <summary>
        /// Type of the Transaction
        /// </summary>
        public TransactionType Type { get; }

        /// <summary>
        /// Id of the message that corresponds to this transaction
        /// </summary>
        public Guid MessageId { get; }

        /// <summary>
        /// Time at which the transaction was recorded
        /// </summary>
        public DateTime Occurance { get; }
    }
}
