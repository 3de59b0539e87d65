using System.Collections.Generic;
using Evritra.Modern.Plugins.GamingUtilities;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl
{
    public enum OP_TYPE
    {
        Open,
        Close,
        None
    }

    /// <summary>
    /// A feature control: whether the system supports it and whether it takes part in game mode are
    /// fixed when it is created; the control manager hands it every event.
    /// </summary>
    abstract class BaseControl
    {
        private readonly bool _support;
        private readonly bool _gameModeSupport;

        protected BaseControl(bool support, bool gameModeSupport)
        {
            _support = support;
            _gameModeSupport = gameModeSupport;
        }

        public bool isSupport() => _support;

        public bool getGameModeSupport() => _gameModeSupport;

        public abstract string getName();

        public virtual OP_TYPE getStatus() => OP_TYPE.None;

        public abstract bool HandleEvent(EventType evtype);

        public abstract bool setStatus(OP_TYPE optype);

        public virtual void GetDataCollectionString(ref List<string> statusList)
        {
        }
    }
}
