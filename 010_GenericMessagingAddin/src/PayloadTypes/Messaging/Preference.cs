namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    /// <summary>
    /// NotSet is value 0, so an uninitialized Preference field reads as NotSet.
    /// </summary>
    public enum Preference
    {
        // Preference is not set. This state usually means it is not yet initialized with per App default values.
        NotSet,
        // Messages are enabled as explicitly set by the user or the IT Admin.
        Enabled,
        // Messaging is disabled (for any reason).
        Disabled
    }
}
