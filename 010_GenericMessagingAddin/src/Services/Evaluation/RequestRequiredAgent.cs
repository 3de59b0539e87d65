namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>
    /// This class matches the msg with the request type, e.g. if the message is AsRequested in UMDF headers and the request to update the Msgs is requested
    /// then the message is applicable.
    /// If the msg is AsScheuled in UMDF headers and the Msgs update or a check for new messages in triggered and not a user requested request, then its again applicable.
    /// If the msg has a missing or non supported value then the message is not applicable.
    /// </summary>
    public static class RequestRequiredAgent
    {
    
        public static RequestRequiredResult Evaluate(string messageRequestRequired, bool isRequestRequired)
        {
            // A null, empty or whitespace-only value fails as RequestMissing.
            if (!string.IsNullOrWhiteSpace(messageRequestRequired))
            {
                bool? messageRequestRequiredValue = null;
                bool boolValue;
                // bool.TryParse ignores case and surrounding whitespace, so "TRUE" or " false "
                // parse. Anything else, such as "yes" or "1", leaves the value null.
                if (bool.TryParse(messageRequestRequired, out boolValue))
                {
                    messageRequestRequiredValue = boolValue;
                }
            
                // A null value never equals a bool, so an unparseable header fails as
                // RequestMismatch rather than RequestMissing.
                if (messageRequestRequiredValue != isRequestRequired)
                {
                    return new RequestRequiredResult(EvaluationResult.Fail, ReasonType.RequestMismatch);
                }
            }
            else
            {
                return new RequestRequiredResult(EvaluationResult.Fail, ReasonType.RequestMissing);
            }

            return new RequestRequiredResult(EvaluationResult.Pass, ReasonType.Unknown);
        }

        public enum ReasonType
        {
            Unknown,
            RequestMismatch,
            RequestMissing
        }
        public class RequestRequiredResult
        {
            public RequestRequiredResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }

            public EvaluationResult OverallResult { get; }
            public ReasonType Reason { get; }


        }
    }
}
