using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>
    /// Whether the messaging plug-in is on this machine (it keeps its data under its registry key),
    /// and whether it, not the add-in, runs the scheduled messages.
    /// </summary>
    public static class MessagingPluginDetector
    {
        public static bool IsMessagingPluginInstalled() =>
            new RegistrySystem().LoadContainer(GenericMessagingPlugin.Constants.MessagingRegistryKey) != null;

        public static bool NeedGMPHandleScheduleTask() =>
            IsMessagingPluginInstalled() && MigratingFromGMPtoGMAController.GetInstance().NeedGMPHandleScheduleTask;
    }
}
