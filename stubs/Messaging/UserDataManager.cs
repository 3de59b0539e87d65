// Stand-in for the plug-in SDK's campaign user data (Evritra.Modern.CoreTypes.Contracts.Messaging.v2.UPE):
// the user data that campaign requests depend on, kept as JSON in a settings container
// (HKCU\Software\Evritra\ImController\UserData), so a change is seen across runs.
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Newtonsoft.Json;

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.UPE
{
    public class UserDataInformation
    {
        public MachineInformation MachineInformation { get; set; }
    }

    public interface IUserDataManager
    {
        bool IsUserDataModified(UserDataInformation userData);

        void SaveUserData(UserDataInformation userData);
    }

    public class UserDataManagerBase : IUserDataManager
    {
        private const string ContainerPath = @"HKEY_CURRENT_USER\Software\Evritra\ImController";
        private const string SubContainer = "UserData";
        private const string ValueName = "UserDataInformation";
        private readonly IContainerSystem _containerSystem;

        public UserDataManagerBase(IContainerSystem containerSystem)
        {
            _containerSystem = containerSystem;
        }

        public bool IsUserDataModified(UserDataInformation userData)
        {
            var saved = _containerSystem.LoadContainer(ContainerPath + "\\" + SubContainer)?.GetValue(ValueName)?.GetValueAsString();
            return saved != JsonConvert.SerializeObject(userData);
        }

        public void SaveUserData(UserDataInformation userData)
        {
            var container = _containerSystem.LoadContainer(ContainerPath + "\\" + SubContainer);
            if (container == null)
            {
                new RegistrySystem().LoadContainer("HKEY_CURRENT_USER\\Software")?.CreateSubContainer("Evritra\\ImController\\" + SubContainer);
                container = _containerSystem.LoadContainer(ContainerPath + "\\" + SubContainer);
            }
            container?.SetValue(ValueName, JsonConvert.SerializeObject(userData));
        }
    }
}
