using System.Collections.Generic;
using System.Runtime.InteropServices;
using GarneVel.Utilities.COM;

namespace GarneVel.InjectionObject.Components.Shared
{
    /// <summary>
    /// Base of the page components that raise events: the page adds a JavaScript callback for an event
    /// name, and DispatchEvent hands each event's data to the callbacks added for its name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class EventListener
    {
        private readonly Dictionary<string, List<object>> _listeners = new Dictionary<string, List<object>>();

        public void AddEventListener(string eventName, object callback)
        {
            lock (_listeners)
            {
                if (!_listeners.TryGetValue(eventName.ToLowerInvariant(), out var callbacks))
                {
                    _listeners[eventName.ToLowerInvariant()] = callbacks = new List<object>();
                }
                callbacks.Add(callback);
            }
        }

        public void RemoveEventListener(string eventName, object callback)
        {
            lock (_listeners)
            {
                if (_listeners.TryGetValue(eventName.ToLowerInvariant(), out var callbacks))
                {
                    callbacks.Remove(callback);
                }
            }
        }

        /// <summary>The event's name is the sender ("StatusUpdated", "accesschanged", ...), matched ignoring case.</summary>
        protected void DispatchEvent(object eventName, string data)
        {
            object[] callbacks;
            lock (_listeners)
            {
                if (!_listeners.TryGetValue(eventName?.ToString().ToLowerInvariant() ?? string.Empty, out var list))
                {
                    return;
                }
                callbacks = list.ToArray();
            }

            foreach (var callback in callbacks)
            {
                COMHelper.InvokeJsCallBack(callback, new object[] { data });
            }
        }
    }
}
