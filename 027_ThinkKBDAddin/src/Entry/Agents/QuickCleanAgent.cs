using System;

namespace ThinkKBDAddin.Entry.Agents
{
    /// <summary>
    /// Keeps the keyboard-cleaning lock and its timer. SetLockTime locks for the given number of
    /// seconds (0 releases the lock); the lock holds until the time runs out. Process-wide
    /// singleton.
    /// </summary>
    class QuickCleanAgent
    {
        private static volatile QuickCleanAgent instance;
        private static readonly object syncRoot = new Object();

        private DateTime _lockEnd = DateTime.MinValue;

        public bool GetLockState()
        {
            return GetTimeRemaining() > 0;
        }

        /// <summary>
        /// Whole seconds left, rounded up, so a running lock never reads 0; 0 when unlocked.
        /// </summary>
        public int GetTimeRemaining()
        {
            lock (syncRoot)
            {
                double remaining = (_lockEnd - DateTime.UtcNow).TotalSeconds;
                return remaining > 0 ? (int)Math.Ceiling(remaining) : 0;
            }
        }

        public void SetLockTime(int lockTime)
        {
            lock (syncRoot)
            {
                _lockEnd = DateTime.UtcNow.AddSeconds(lockTime);
            }
        }

        public static QuickCleanAgent Instannce
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new QuickCleanAgent();
                        }
                    }
                }
                return instance;
            }
        }
    }
}
