/*
 * A lazily created single instance tracks whether a scheduled update is running or a download and
 * install was cancelled. A start or a cancel overwrites any state. A stop clears only Started, and
 * a manual search clears only the cancelled state back to Stopped.
 */
namespace GarneVel.SystemUpdateAddin.ScheduleUpdate
{
    public class ScheduleUpdateStatusManager
    {
        private static ScheduleUpdateStatusManager _instance;
        private ScheduleUpdateStatus _status;

        private ScheduleUpdateStatusManager()
        {
            _status = ScheduleUpdateStatus.Stopped;
        }
        public static ScheduleUpdateStatusManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ScheduleUpdateStatusManager();
                }
                return _instance;
            }
        }

        public ScheduleUpdateStatus Status
        {
            get
            {
                return _status;
            }
        }

        public void OnScheduleUpdateStart()
        {
            _status = ScheduleUpdateStatus.Started;
        }

        public void OnScheduleUpdateStop()
        {
            // A cancelled state survives a stop, so it stays visible until a manual search resets
            // it.
            if (Status == ScheduleUpdateStatus.Started)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }

        public void OnDownloadAndInstallCancelled()
        {
            _status = ScheduleUpdateStatus.DownloadAndInstallCanceled;
        }

        public void OnMannualSearchStarted()
        {
            if (_status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
            {
                _status = ScheduleUpdateStatus.Stopped;
            }
        }
    }
}
