/*
 * Decides whether a message may be shown based on whether its associated app is present. Evaluate
 * first lets SLRecs one-page messages without a Vantage message pass outright. Otherwise it looks
 * for a packaged app by the message's Association value or a registered desktop app by its
 * AppUserModelId, and it fails only when both checks come back false. The result pairs the pass or
 * fail outcome with a reason, so callers can tell which branch decided it.
 */
using GenericMessagingPlugin.Model;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities.RegistryUtil;
using Windows.Management.Deployment;
using System.Linq;

namespace GenericMessagingPlugin.Services.Evaluation
{
    public static class AssociatedAppEvaluationAgent
    {
        public enum ReasonType
        {
            SLRecsOnePageNoVantageMsg,
            AssociatedAppNotInstalled,
            AssociatedAppInstalled
        }

        /// <summary>
        /// Immutable pairing of the outcome with the branch of Evaluate that produced it.
        /// </summary>
        public struct AssociatedAppResult
        {
            public AssociatedAppResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }

            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }
        }

        public static AssociatedAppResult Evaluate(Message message)
        {
            if (global::SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsOnePageWithoutVantageMessage(message.Id))
            {
                Logger.Log(Logger.LogSeverity.Info, "AssociatedAppEvaluation passed since it is SLRecsOnePageNoVantageMsg");
                return new AssociatedAppResult(EvaluationResult.Pass, ReasonType.SLRecsOnePageNoVantageMsg);
            }

            // Either check passing is enough. Both helpers return false on a null or empty
            // identifier, so a message with neither value set fails here.
            if (!IsUwpAppInstalled(message.Association) && !IsDesktopAppInstalled(message.AppUserModelId))
            {
                Logger.Log(Logger.LogSeverity.Info, $"Message: {message.Id} is not applicable since associated app: {message.AppUserModelId} is not installed.");
                return new AssociatedAppResult(EvaluationResult.Fail, ReasonType.AssociatedAppNotInstalled);
            }
            return new AssociatedAppResult(EvaluationResult.Pass, ReasonType.AssociatedAppInstalled);
        }

        private static bool IsUwpAppInstalled(string pfn)
        {
            if (string.IsNullOrEmpty(pfn))
                return false;

            var manager = new PackageManager();

            // Looks up installed packages by package family name, and any match at all counts as
            // installed.
            var packages = manager.FindPackagesForUser(string.Empty, pfn);
            
            return packages.Any(); 
        }

        private static bool IsDesktopAppInstalled(string aumid)
        {
            if (string.IsNullOrEmpty(aumid))
                return false;

            try
            {
                RegistryHelper registryHelper = new RegistryHelper();
                // Matches the AUMID against the subkey names, ignoring case. A registry failure is
                // logged below and treated as not installed.
                return registryHelper.QuerySubKeys(@"HKEY_CLASSES_ROOT\AppUserModelId",false).Any(x => x.Equals(aumid, System.StringComparison.InvariantCultureIgnoreCase));
            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while IsDesktopAppInstalled(" + aumid + "). ErrMsg:" + ex.Message);
            }
            return false;
        }
    }
}
