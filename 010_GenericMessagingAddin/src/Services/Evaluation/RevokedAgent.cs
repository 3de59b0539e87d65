/*
 * Tells whether a message has been revoked by comparing its id with the item ids in a revocation
 * list. It returns Fail with ReasonType.Revoked on the first match and Pass otherwise.
 */
using System;
using System.Linq;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Shared;


namespace GenericMessagingAddin.Services.Evaluation
{
    public static class RevokedAgent
    {
        /// <summary>
        /// Revocation list is the list of message ids that vantage must remove cause we can no longer guarantee that we can access content behind urls.
        /// </summary>
        public static RevokedResult Evaluate(Guid messageId, Item[] revokedItemList)
        {
            // A null or empty list revokes nothing, so every message passes.
            if (revokedItemList == null || !revokedItemList.Any())
            {
                return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
            }

            foreach (var revokedItem in revokedItemList)
            {
                // The Guid is turned into its default hyphenated text and compared ignoring case,
                // so an item id written in upper-case hex still matches.
                if (revokedItem.ItemId.Equals(messageId.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new RevokedResult(EvaluationResult.Fail, ReasonType.Revoked);
                }
            }

            return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
        }
        public class RevokedResult
        {
            public RevokedResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }

            public EvaluationResult OverallResult { get; }
            public ReasonType Reason { get; }
        }
        public enum ReasonType
        {
            Unknown,
            Revoked
        }
    }
}
