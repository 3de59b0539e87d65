namespace GenericMessagingAddin.Services.Notify
{
    /// <summary>
    /// Indicates the outcome of the message display attempt.
    /// </summary>
    public enum DisplayResult
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps their numbers stable.
        /// </summary>
        Unknown = 0,
        Invalid = 1,
        Displayed = 2,
        DisplayedAndClicked = 3,
        DisplayedAndDismissed = 4,
        Error = 5,
        Canceled = 6
    }
}
