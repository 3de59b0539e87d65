/*
 * Runs an action one call at a time while collapsing bursts of requests. At most two values are
 * held: the one being applied and the newest waiting one. A single background task drains them in
 * order. Current is the last value handed to the action, or the value read at construction or by
 * Reset, and requests equal to it are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrivoRix.Common
{
    public class LimitationQueue<T> where T : struct
    {
        private readonly Action<T> _limitFunction;
        private readonly Func<T> _currentFunction;
        private Task _task;
        /// <summary>
        /// Guarded by _lock; true while a draining task owns the list.
        /// </summary>
        private bool _isRunning;
        private readonly object _lock = new object();
        private readonly IList<T> _parameters = new List<T>();

        public LimitationQueue(Func<T> currentFunction, Action<T> limitFunction)
        {
            _currentFunction = currentFunction;
            _limitFunction = limitFunction;
            Current = _currentFunction.Invoke();
        }

        public T Current { get; private set; }

        public bool Reset()
        {
            lock (_lock)
            {
                var value = _currentFunction.Invoke();
                // Rereads the source; a return of true means Current changed.
                if (value.Equals(Current))
                {
                    return false;
                }
                Current = value;
                return true;
            }
        }

        public bool Enqueue(T param, bool isSync=true)
        {
            var hasChanged = false;
            lock (_lock)
            {
                // Example: Current is A and Enqueue(B) gives [B]. While B runs, Enqueue(C) gives
                // [B, C], Enqueue(D) then gives [B, D], and Enqueue(B) drops D, giving [B].
                if (_parameters.Count == 0 && Current.Equals(param) == false ||
                    _parameters.Count == 1 && _parameters[0].Equals(param) == false)
                {
                    _parameters.Add(param);
                    hasChanged = true;
                }
                else if (_parameters.Count == 2)
                {
                    // A newer value replaces the waiting one; if it equals the running one, the
                    // waiting slot is simply cleared.
                    if (_parameters[1].Equals(param) == false)
                    {
                        hasChanged = true;

                        _parameters.Remove(_parameters[1]);
                        if (_parameters[0].Equals(param) == false)
                        {
                            _parameters.Add(param);
                        }
                    }
                }
                ExecuteTask();
            }
            if (isSync)
            {
                // Waits for the whole drain, including values queued by other callers.
                _task?.Wait();
            }
            return hasChanged;
        }

        public void Wait()
        {
            _task?.Wait();
        }

        private void ExecuteTask()
        {
            // Only one draining task runs at a time; a new one starts only after the previous one
            // found the list empty or stopped.
            if (_isRunning)
            {
                return;
            }
            _isRunning = true;

            _task = new Task(() =>
            {
                do
                {
                    var param = GetCurrentParam(out var hasValue);

                    if (hasValue == false)
                    {
                        break;
                    }

                    try
                    {
                        _limitFunction.Invoke(param);
                    }
                    catch
                    {
                        // On failure the running value is dropped and the task faults, so Wait or
                        // a synchronous Enqueue rethrows the exception. Any waiting value stays in
                        // the list until the next Enqueue starts a new task.
                        lock (_lock)
                        {
                            _isRunning = false;
                            RemoveFirstParam();
                        }
                        throw;
                    }
                    // Removed only after the action returns, so index 0 stays the running value
                    // while Enqueue compares against it.
                    RemoveFirstParam();

                } while (true);
            });

            _task.Start();
        }


        private void RemoveFirstParam()
        {
            lock (_lock)
            {
                if (_parameters.Count > 0)
                {
                    _parameters.Remove(_parameters[0]);
                }
            }
        }

        private T GetCurrentParam(out bool hasValue)
        {
            lock (_lock)
            {
                hasValue = _parameters.Count > 0;
                if (!hasValue)
                {
                    _isRunning = false;
                    return default(T);
                }
                Current = _parameters[0];
                return _parameters[0];
            }
        }
    }
}
