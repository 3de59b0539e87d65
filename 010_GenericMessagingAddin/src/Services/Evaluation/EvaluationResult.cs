namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>
    /// The result of a subscenario test.
    /// </summary>
    public enum EvaluationResult
    {
        /// <summary>
        /// Default value.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// The subscenario test has passed.
        /// </summary>
        Pass,
        /// <summary>
        /// The subscenario test has failed.
        /// </summary>
        Fail,
        /// <summary>
        /// The subscenario test is not supported in this version.
        /// </summary>
        NotSupported
    }
}
