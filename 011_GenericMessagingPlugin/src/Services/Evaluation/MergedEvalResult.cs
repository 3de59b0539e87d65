/*
 * Holds the outcome of the merged message evaluation: the overall result, the failing stage as the
 * reason, and optional text taken from that stage's own reason and extra details.
 */
namespace GenericMessagingPlugin.Services.Evaluation
{
    public class MergedEvalResult
    {
        public MergedEvalResult(EvaluationResult overall, ReasonType reason, string reasonDescription = "", string extraInfo ="")
        {
            OverallResult = overall;
            Reason = reason;
            ReasonDescription = reasonDescription;
            ExtraInfo = extraInfo;
        }

        public EvaluationResult OverallResult { get; }
        public ReasonType Reason { get; }
        public string ReasonDescription { get; }

        public string ExtraInfo { get; }
    }
}
