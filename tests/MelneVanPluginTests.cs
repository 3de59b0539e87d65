using System.Collections.Generic;
using System.IO;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.MelneVan;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using PririZa;
using ServiceHost;
using Xunit;

namespace Tests
{
    public class MelneVanPluginTests
    {
        private const string Contract = "SystemManagement.MelneVan";
        private static readonly string UserChoicesXml = Path.Combine(TestEnvironment.Root, "Pririzaplugin", "UserChoices.xml");
        private readonly PluginHost plugin;

        public MelneVanPluginTests()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra\Pririzaplugin", false);
            File.Delete(UserChoicesXml);
            plugin = TestEnvironment.PluginOf(typeof(PluginEntry).Assembly);
        }

        private static void WriteUserChoices(string email, bool consent)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UserChoicesXml));
            File.WriteAllText(UserChoicesXml, $"<UserChoices><Email>{email}</Email><Consent>{consent.ToString().ToLower()}</Consent></UserChoices>");
        }

        private T Data<T>(string command, List<string> intermediate = null)
        {
            var answer = Serializer.Deserialize<BrokerResponseTask>(plugin.SendRequest(Contract, command, "", a => { intermediate?.Add(a); return true; }));
            Assert.Equal("MelneVan", answer.ContractResponse.Response.DataType);
            return typeof(T) == typeof(string) ? (T)(object)answer.ContractResponse.Response.Data : Serializer.Deserialize<T>(answer.ContractResponse.Response.Data);
        }

        private EventResponse Event(string monitor, string trigger, string parameter = "")
        {
            return Serializer.Deserialize<EventResponse>(plugin.RaiseEvent(monitor, trigger, parameter));
        }

        [Fact]
        public void GetCapabilityAnswersAtlasAbsentAndWhetherTheUserChoicesExist()
        {
            var intermediate = new List<string>();
            Assert.False(Data<CapabilityResponse>("Get-Capability", intermediate).UserChoicesXmlExists);
            WriteUserChoices("a@b.example", true);
            var capability = Data<CapabilityResponse>("Get-Capability");

            Assert.True(capability.UserChoicesXmlExists);
            Assert.False(capability.IsAtlasPreinstalled);
            Assert.Single(intermediate);
        }

        [Fact]
        public void GetOOBEStatusAnswersTheOOBEUrlAndTheUsersConsent()
        {
            WriteUserChoices("a@b.example", false);
            var status = Data<OOBEDataResponse>("Get-OOBEStatus");

            Assert.StartsWith("https://", status.OOBEUrl);
            Assert.Equal("UserNotProvidedConsent", status.UserConsentStatus);
            Assert.True(status.IsFirstLaunch);

            File.WriteAllText(UserChoicesXml, "");
            Assert.Equal("UserChoicesXmlMalformed", Data<OOBEDataResponse>("Get-OOBEStatus").UserConsentStatus);
        }

        [Fact]
        public void DoRegistrationAnswersItsFixedText()
        {
            Assert.Equal("Do System Registration Action", Data<string>("Do-Registration"));
        }

        [Fact]
        public void UserLoginSkipsAFirstLaunchWithoutUserChoicesThenRecordsTheOOBERun()
        {
            Assert.Equal(10, Event("SystemEvent", "UserLogin").KeepAliveMinutes);
            Assert.Null(Data<SystemRegistrationResponse>("Get-RegistrationStatus").UserConsentStatus);
            Assert.False(Data<OOBEDataResponse>("Get-OOBEStatus").IsFirstLaunch);

            WriteUserChoices("a@b.example", true);
            Event("SystemEvent", "UserLogin");
            var status = Data<SystemRegistrationResponse>("Get-RegistrationStatus");

            Assert.Equal("UserProvidedConsent", status.UserConsentStatus);
            Assert.Equal("SystemError", status.RegistrationResult);
            Assert.False(status.IsRegistered);
            Assert.NotNull(status.LastProcessed);
        }

        [Fact]
        public void RegistrationRefusesAnEmptyOrInvalidEmail()
        {
            WriteUserChoices("", true);
            Event("SystemEvent", "UserLogin");
            Assert.Equal("EmailEmpty", Data<SystemRegistrationResponse>("Get-RegistrationStatus").RegistrationResult);

            WriteUserChoices("not-an-address", true);
            Event("SystemEvent", "UserLogin");
            Assert.Equal("EmailInvalid", Data<SystemRegistrationResponse>("Get-RegistrationStatus").RegistrationResult);
        }

        [Fact]
        public void PowerEventRunsTheOOBEOnlyOnResumeAutomatic()
        {
            WriteUserChoices("a@b.example", false);
            Event("WindowMessage", "Power", "<PowerBroadcastEventReaction><PbtValue>4</PbtValue></PowerBroadcastEventReaction>");
            Assert.Null(Data<SystemRegistrationResponse>("Get-RegistrationStatus").UserConsentStatus);

            var response = Event("WindowMessage", "Power", "<PowerBroadcastEventReaction><PbtValue>18</PbtValue></PowerBroadcastEventReaction>");

            Assert.Equal(10, response.KeepAliveMinutes);
            Assert.Equal("UserNotProvidedConsent", Data<SystemRegistrationResponse>("Get-RegistrationStatus").UserConsentStatus);
            Assert.Null(Data<SystemRegistrationResponse>("Get-RegistrationStatus").RegistrationResult);
        }

        [Fact]
        public void PowerEventReportsAParameterItCannotRead()
        {
            var response = Event("WindowMessage", "Power", "<NotAReaction/>");

            Assert.NotNull(response.Error);
            Assert.Equal(10, response.KeepAliveMinutes);
        }
    }
}
