using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using Evritra.CertificateValidation;
using Evritra.Modern.ImController.ImClient.Utilities;
using Evritra.Modern.Utilities.Patterns.Ioc;
using System;
using System.IO;

namespace GenericMessagingAddin
{
    /// <summary>
    /// Configures the addin's dependencies and external integrations. Must be called
    /// during addin initialization, before any services or repositories are instantiated.
    /// </summary>
    public class AddinConfiguration
    {
        private static bool _isConfigured;

        /// <summary>
        /// Ensures the addin is configured. Safe to call multiple times - only runs once.
        /// </summary>
        public static void EnsureConfigured()
        {
            // The flag is set before any registration runs, so if one throws, later calls still
            // return early and nothing is retried.
            if (_isConfigured) return;
            _isConfigured = true;

            // the common module's registrations first: those below overwrite them
            GenericMessagingPlugin.PluginConfiguration.EnsureConfigured();
            RegisterImplementations();
            ConfigureSignatureValidator();
        }

        /// <summary>
        /// Registers concrete implementations of interfaces from this addin.
        /// Some agents take dependencies on other services, so we create and configure them all
        /// here using IOC. Also note intentionally overwriting registrations from common module.
        /// </summary>
        private static void RegisterImplementations()
        {
            InstanceContainer iocContainer = InstanceContainer.GetInstance();
            iocContainer.RegisterInstance<IMachineInformationAgent>(MachineInformationAgent.GetInstance());
            iocContainer.RegisterInstance<IConfigAgent>(ConfigAgent.GetInstance());
            iocContainer.RegisterInstance<IMessageRespository>(LocalMessageRespository.GetInstance());
            // Objects created with new here exist only once, since the guard above lets this
            // method run a single time.
            iocContainer.RegisterInstance<IMessageTransactionAgent>(new ActionHistoryRepository());
            iocContainer.RegisterInstance<IMessageScheduleAgent>(new MessageScheduleRepository());
            iocContainer.RegisterInstance<INoRequestedMessageScheduleAgent>(new NoRequestedMessageScheduleRepository());
            // This resolves the config agent registered above, so this line must stay after that
            // registration.
            iocContainer.RegisterInstance<IPolicyAgent>(new PolicyAgent(iocContainer.Resolve<IConfigAgent>()));
            iocContainer.RegisterInstance<ICampaignDigestManager>(new CampaignDigestManager());
            iocContainer.RegisterInstance<IMessageEvaluationAgent>(new MergedEvaluationAgent());
            iocContainer.RegisterInstance<IMessageResourcesAgent>(new MessageResourceRepository());
        }

		/// <summary>
		/// Configures the ExternalSignatureValidator to validate file signatures using local certificates.
		/// </summary>
		private static void ConfigureSignatureValidator()
        {
			// If the validator was already configured, these delegates are not installed and the
			// earlier ones stay in effect.
			if (!ExternalSignatureValidator.IsConfigured())
			{
			    ExternalSignatureValidator.Configure(
			        // PS1 signature method
			        new Func<FileInfo, bool>(file => {
			            var result = FileValidator.GetTrustStatus(file.FullName);
			            // Any status other than Trusted rejects the script file.
			            return result == TrustStatus.Trusted;
			        }),
			        // XML signature method
			        new Func<FileInfo, bool>(file => {
			            // A new validator is created for every XML file checked.
			            var val = new XMLFileValidator();
			            var result = val.GetTrustStatus(file.FullName);
			            return result == TrustStatus.Trusted;
			        })
			    );
			}
		}

	}
}
