/*
 * Checks a message's format version string against the highest format version this agent supports,
 * 1.2.1, and reports either a pass or the reason for failing.
 */
using GenericMessagingPlugin.Utilities;
using Evritra.Modern.Utilities.Services.Logging;
using System;

namespace GenericMessagingPlugin.Services.Evaluation
{
    public static class FormatVersionAgent
    {
        public static FormatVersionResult Evaluate(string formatVersion)
        {
            Version agentVersion = new Version();
            Version.TryParse("1.2.1", out agentVersion);
            Version messageVersion = new Version();
            // TryParse leaves messageVersion null on null or unparseable input, and the next check
            // reports that as FormatVersionMissing.
            Version.TryParse(formatVersion, out messageVersion);
            if (messageVersion == null)
            {
                return new FormatVersionResult(EvaluationResult.Fail, ReasonType.FormatVersionMissing);
            }
            else if (messageVersion > agentVersion)
            {
                // Versions compare component by component: "1.2" is below 1.2.1 and passes, while
                // "1.3" or "1.2.2" fails as Incompatible with both versions in ExtraInfo.
                return new FormatVersionResult(EvaluationResult.Fail, ReasonType.Incompatible, 
                    "message format: " + messageVersion + ", support format: " + agentVersion);
            }
            else
            {
                return new FormatVersionResult(EvaluationResult.Pass, ReasonType.Unknown);
            }
        }

        public enum ReasonType
        {
            Unknown = 0,
            Incompatible = 1,
            FormatVersionMissing = 2
        }

        public struct FormatVersionResult
        {
            public FormatVersionResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
            {
                this.OverallResult = result;
                this.Reason = reason;
                this.ExtraInfo = extraInfo;
            }

            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }
            public string ExtraInfo { get; }
        }
    }
}
