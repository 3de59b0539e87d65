namespace GenericMessagingAddin.Services.Repositories.Transaction
{
    /// <summary>
    /// The type of transaction that occured in a transaction.
    /// </summary>
    public enum TransactionType
    {
        /// <summary>
        /// Historical transaction does not exist.
        /// </summary>
        None = 0,
        /// <summary>
        /// Message was installed in the messageing repository.
        /// </summary>
        Installed,
        /// <summary>
        /// Message was requested by the user or IT admin depending on exposure.
        /// </summary>
        Requested,
        /// <summary>
        /// Message was scheduled for a display date and time.
        /// </summary>
        Scheduled,
        /// <summary>
        /// Message was entered into the queue.
        /// </summary>
        Queued,
        /// <summary>
        /// Message was displayed in any capacity.
        /// </summary>
        Displayed,        
        /// <summary>
        /// Message was clicked on by the audience.
        /// </summary>
        Clicked,
        /// <summary>
        /// Message was closed by the audience.
        /// </summary>
        Closed,
        /// <summary>
        /// Message stage had an error.
        /// </summary>
        Error
    }
}
