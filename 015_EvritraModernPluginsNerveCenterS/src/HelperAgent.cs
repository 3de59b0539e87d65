using System;
using System.Reflection;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    /// <summary>
    /// An agent over one of the gaming helper DLLs (driver and service access), bound by reflection
    /// as GameDetectAgent binds GameDetectHelper.dll: <name>.dll in the gaming plug-in folder, type
    /// Evritra.Modern.Plugins.NerveCenterSPlugin.<name>. Where the helper can't be loaded, each call
    /// logs an error and answers an empty response.
    /// </summary>
    internal abstract class HelperAgent
    {
        private readonly string _helperName;
        private readonly object _helper;

        protected HelperAgent(string helperName)
        {
            _helperName = helperName;
            try
            {
                Assembly assembly = Assembly.LoadFrom(PathConstants.Get.GamingPluginFolder + helperName + ".dll");
                _helper = Activator.CreateInstance(assembly.GetType("Evritra.Modern.Plugins.NerveCenterSPlugin." + helperName, true));
            }
            catch (Exception ea)
            {
                Logger.Log(Logger.LogSeverity.Error, "Load {0}.dll failed! err={1}", helperName, ea.Message);
            }
        }

        protected object Call(string method, params object[] args)
        {
            if (_helper == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "{0} is null", _helperName);
                return null;
            }
            return _helper.GetType().GetMethod(method).Invoke(_helper, args);
        }

        protected T Call<T>(string method, params object[] args) where T : new()
        {
            return Call(method, args) is T result ? result : new T();
        }
    }
}
