/*
 * Runs a thread-pool loop that calls a callback at a fixed interval until stopped, so callers stay
 * informed during long blocking work. Start creates a cancellation source and the loop task. Stop
 * cancels the loop and waits for it to end, so the two calls belong in a try and finally.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVel.VirtualExpertAddin.Utils
{
    class KeepLive
    {
        internal const int MIN_INTERVAL = 1000;
        public int Interval
        {
            get
            {
                return interval;
            }
            set
            {
                // Values below 1000 ms are raised to 1000, so the divisor in the loop below is
                // never zero.
                interval = value < MIN_INTERVAL ? MIN_INTERVAL : value;
            }
        }

        private Action<int> processCallback = null;

        private CancellationTokenSource cancellationTokenSource = null;

        private Task keepLiveTask = null;

        private int interval = MIN_INTERVAL;

        public KeepLive(Action<int> processCallback, int interval = MIN_INTERVAL)
        {
            this.processCallback = processCallback;
            Interval = interval;
        }

        public void StartKeepLive()
        {
            // Starting again while a loop is running stops the earlier loop first, so only one
            // loop runs per instance.
            if (keepLiveTask != null)
            {
                StopKeepLive();
            }

            cancellationTokenSource = new CancellationTokenSource();
            var token = cancellationTokenSource.Token;
            keepLiveTask = Task.Run(async () =>
            {
                var times = 0;
                while (!token.IsCancellationRequested)
                {
                    // The loop ticks once a second and fires when the tick count is a multiple of
                    // Interval/1000, using integer division. With 5000 it fires at ticks 0, 5 and
                    // 10, and with 2500 the divisor is 2, so it fires every two seconds. The first
                    // call happens immediately.
                    if (times % (Interval / MIN_INTERVAL) == 0)
                    {
                        processCallback?.Invoke(times);
                    }
                    try
                    {
                        await Task.Delay(MIN_INTERVAL, token);
                        times++;
                    }
                    catch (TaskCanceledException)
                    {
                        // Cancellation during the delay ends the loop quietly, so Wait in
                        // StopKeepLive does not throw on a normal stop.
                        break;
                    }
                }
            });
        }

        public void StopKeepLive()
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
            if (keepLiveTask != null)
            {
                keepLiveTask.Wait();
                keepLiveTask = null;
            }
        }
    }
}
