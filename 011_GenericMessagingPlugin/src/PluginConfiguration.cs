/*
 * Runs the plugin's one-time setup: it registers service implementations in the shared instance
 * container, enables file logging under the plugin name, and attaches the external logging and
 * signature-validation callbacks. EnsureConfigured is the only entry point, and a static flag
 * makes every later call return at once. Within registration the order matters. PolicyAgent and
 * MergedEvaluationAgent are constructed from instances already resolved from the container, so
 * IConfigAgent and IMessageTransactionAgent must be registered before them.
 */
using System.Net.Http;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Services.Evaluation;
using GenericMessagingPlugin.Services.Preferences;
using GenericMessagingPlugin.Services.Repositories;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Services.Repositories.Resources;
using GenericMessagingPlugin.Services.Repositories.Schedule;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.ImController.ImClient.Utilities;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.CertificateValidation;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin
{
    internal static class PluginConfiguration
    {
        private static bool _isConfigured;

        internal static void EnsureConfigured()
        {
            if (_isConfigured)
            {
                return;
            }

            // The flag is set before the steps run, so later calls return immediately even if one
            // of the steps below threw partway through.
            _isConfigured = true;
            RegisterImplementations();
            ConfigureLogger();
            ConfigureSignatureValidator();
        }

        private static void RegisterImplementations()
        {
            var container = InstanceContainer.GetInstance();

            // The first three registrations hand over process-wide instances from GetInstance. The
            // rest are new objects created here.
            container.RegisterInstance<IMachineInformationAgent>(MachineInformationAgent.GetInstance());
            container.RegisterInstance<IConfigAgent>(ConfigAgent.GetInstance());
            container.RegisterInstance<IMessageRespository>(LocalMessageRespository.GetInstance());
            container.RegisterInstance<IMessageTransactionAgent>(new ActionHistoryRepository());
            container.RegisterInstance<IMessageScheduleAgent>(new MessageScheduleRepository());
            container.RegisterInstance<INoRequestedMessageScheduleAgent>(new NoRequestedMessageScheduleRepository());
            container.RegisterInstance<ICampaignDigestManager>(new CampaignDigestManager());
            // This resolves the IConfigAgent registered a few lines above. Moving this line above
            // that registration would resolve before anything is registered.
            container.RegisterInstance<IPolicyAgent>(new PolicyAgent(container.Resolve<IConfigAgent>()));

            // This depends on the IMessageTransactionAgent registered above, so it has to stay
            // after that line.
            container.RegisterInstance<IMessageEvaluationAgent>(new MergedEvaluationAgent(container.Resolve<IMessageTransactionAgent>()));
            container.RegisterInstance<IMessageResourcesAgent>(new MessageResourceRepository());
        }

        private static void ConfigureLogger()
        {
            // The log file rolls over at 10 * 1024 = 10240 KB.
            Logger.Setup(new Logger.Configuration
            {
                IsEnabled = true,
                LogIdentifier = Constants.PluginName,
                FileSizeRollOverKb = 10 * 1024
            });
            // An existing external logger is left in place. A new one forwards each message to the
            // plugin log at Info level with a "FWD: " prefix.
            if (!ExternalLogger.IsConfigured())
            {
                ExternalLogger.Configure(logMessage => Logger.Log(Logger.LogSeverity.Info, $"FWD: {logMessage}"));
            }
        }

        private static void ConfigureSignatureValidator()
        {
            // This is configured only once. The first callback checks a file with FileValidator
            // and the second with XMLFileValidator, and each returns true only when the status is
            // exactly Trusted.
            if (!ExternalSignatureValidator.IsConfigured())
            {
                ExternalSignatureValidator.Configure(
                    file => FileValidator.GetTrustStatus(file.FullName) == TrustStatus.Trusted,
                    file => new XMLFileValidator().GetTrustStatus(file.FullName) == TrustStatus.Trusted);
            }
        }
    }
}
