namespace GenericMessagingAddin.Services.Repositories.Resources
{
    /// <summary>
    /// Enum of supported Resource types.
    /// </summary>
    /// <remarks>
    /// If new resource types get added to coretypes route them here for the addin to support.
    /// </remarks>
    public enum ResourceType
    {
        /// <summary>
        /// Substitution is the only type, so it is value 0 and the default.
        /// </summary>
        Substitution,
    }
}
