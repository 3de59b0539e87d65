/*
 * Keeps one lazily created instance that holds four controls in a fixed order; the hotkey control
 * is also kept in its own field for LaunchHotkey. HandleEvent passes each event to every control
 * and logs a control's exception, so the remaining controls still run. DataCollectionTimer and
 * CollectData form a one-shot, restartable delay that gathers each control's status strings into a
 * single log line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    /// <summary>
    /// Owns the feature controls and routes every event to each of them in turn; on entering and
    /// leaving a game, the controls that take part in game mode are also opened and closed. The data
    /// collection timer gathers the controls' status strings some time after resume.
    /// </summary>
    class ControlManager
    {
        /// <summary>
        /// 60000 ms, so the status line appears one minute after the last DataCollectionTimer call.
        /// </summary>
        private const int DataCollectionDelayMs = 60000;
        private static ControlManager _instance;
        private static readonly object SynObject = new object();
        private readonly List<BaseControl> _controls = new List<BaseControl>();
        private readonly HotkeyMonitorControl _hotkeyControl;
        private Timer _dataCollectionTimer;
        private volatile bool _finished;

        private ControlManager()
        {
            _hotkeyControl = new HotkeyMonitorControl(false);
            _controls.Add(new GSyncControl(false));
            _controls.Add(_hotkeyControl);
            _controls.Add(new LedSettingControl(false));
            _controls.Add(new LockerControl(true));
            _finished = true;
        }

        public static ControlManager getInstance()
        {
            lock (SynObject)
            {
                // The lock makes concurrent first calls share one instance; later calls also take
                // the lock.
                return _instance ?? (_instance = new ControlManager());
            }
        }

        public bool IsFinished() => _finished;

        public void HandleEvent(EventType evtype)
        {
            Logger.Log(Logger.LogSeverity.Info, "ControlManager HandleEvent {0}", evtype);
            foreach (BaseControl control in _controls)
            {
                try
                {
                    control.HandleEvent(evtype);
                    // A game-mode control gets the open or close only after its own HandleEvent
                    // has run for the same event; an exception in HandleEvent skips this step for
                    // that control.
                    if (control.getGameModeSupport() && (evtype == EventType.GameEnter || evtype == EventType.GameExit))
                    {
                        control.setStatus(evtype == EventType.GameEnter ? OP_TYPE.Open : OP_TYPE.Close);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "{0} HandleEvent {1}: {2}", control.getName(), evtype, e.Message);
                }
            }
        }

        public void LaunchHotkey()
        {
            // Runs on the thread pool and returns at once, so the caller does not wait for the
            // hotkey launch.
            Task.Run(() => _hotkeyControl.LaunchHotKeyIfNotRunning());
        }

        /// <summary>(Re)starts the one-shot timer that collects the controls' status.</summary>
        public void DataCollectionTimer(string reason)
        {
            // Disposing any earlier timer first means a repeated call restarts the delay instead
            // of adding a second collection.
            StopTimer();
            // A period of Timeout.Infinite makes the timer fire once, on a thread-pool thread.
            _dataCollectionTimer = new Timer(_ => CollectData(reason), null, DataCollectionDelayMs, Timeout.Infinite);
        }

        public void StopTimer()
        {
            _dataCollectionTimer?.Dispose();
            _dataCollectionTimer = null;
        }

        private void CollectData(string reason)
        {
            var statusList = new List<string>();
            foreach (BaseControl control in _controls)
            {
                try
                {
                    control.GetDataCollectionString(ref statusList);
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "{0} GetDataCollectionString: {1}", control.getName(), e.Message);
                }
            }
            // Example: with reason resume, statuses a and b give DataCollection resume: [{a},{b}],
            // and no statuses give [].
            Logger.Log(Logger.LogSeverity.Info, "DataCollection {0}: [{1}]", reason, statusList.Count == 0 ? "" : "{" + string.Join("},{", statusList) + "}");
        }
    }
}
