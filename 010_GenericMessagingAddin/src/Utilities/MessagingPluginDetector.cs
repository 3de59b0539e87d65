using System;
using System.IO;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>
    /// Whether the messaging plug-in is installed (the plug-in host keeps its plug-ins under
    /// %ProgramData%\Evritra\ImController\Plugins), and whether it, not the add-in, runs the
    /// scheduled messages.
    /// </summary>
    public static class MessagingPluginDetector
    {
        public static bool IsMessagingPluginInstalled()
        {
            var plugins = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "Plugins"));
            return plugins.Exists && plugins.GetFiles("GenericMessagingPlugin.dll", SearchOption.AllDirectories).Length > 0;
        }

        public static bool NeedGMPHandleScheduleTask() =>
            IsMessagingPluginInstalled() && MigratingFromGMPtoGMAController.GetInstance().NeedGMPHandleScheduleTask;
    }
}
