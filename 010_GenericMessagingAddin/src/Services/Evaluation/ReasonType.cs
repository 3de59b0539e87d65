namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>
    /// Only Pass denotes success, and every other member names a failure cause. Pass is not the
    /// first member, so an unset ReasonType has value 0 and reads as MissingData, not Pass. Values
    /// are implicit, so inserting a member in the middle renumbers every later member and changes
    /// any stored or logged integer.
    /// </summary>
    public enum ReasonType
    {
        /// <summary>
        /// Evaluation failed because data needed for evaluation is missing from the message. Data that is needed: message expiration.
        /// </summary>
        MissingData, 
        /// <summary>
        /// Evaluation failed because the campaign has been revoked.
        /// </summary>
        Revoked,
        /// <summary>
        /// Evaluation passed.
        /// </summary>
        Pass, 
        /// <summary>
        /// Evaluation failed because of an internal error. Should result in a torch log with detailed error.
        /// </summary>
        Error, 
        /// <summary>
        /// Evaluation failed because message has not been requested by user or an Admin.
        /// </summary>
        RequestRequired,
        /// <summary>
        /// Evaluation failed because the message format version is not supported by current implementation.
        /// </summary>
        IncompatibleFormatVersion,
        /// <summary>
        /// Evaluation failed because its past or future expiration date has been exceeded to display.
        /// </summary>
        DisplayDate,
        /// <summary>
        /// Evaluation failed because the Upe rules do not match the local environment.
        /// </summary>
        Rules,
        /// <summary>
        /// Evaluation failed because the associateApp id is missing.
        /// </summary>
        AssociatedApp,
        /// <summary>
        /// Evaluation failed because the Category definition is missing.
        /// </summary>
        Category,
        /// <summary>
        /// Evaluation failed because the machine doesn't pass the upe target audience test.
        /// </summary>
        AudienceTest,
        /// <summary>
        /// Evaluation failed because the message is a duplicate of the another existing message.
        /// </summary>
        Duplicate,
        /// <summary>
        /// Evaluation failed because the message was not found. 
        /// </summary>
        NotFound,
        /// <summary>
        /// Evaluation failed because it could not be added to the queue.
        /// </summary>
        EnqueueFailed      
        
    }  
}
