/*
 * Keeps one process-wide instance that starts or stops each registered event source in list order;
 * the audio monitor is the only one listed. An exception from one source ends the loop, so the
 * sources after it are then neither started nor stopped.
 */
using System;
using System.Collections.Generic;
using GarneVel.CoreAddin.CustomEvents.AudioMonitorEvent;

namespace GarneVel.CoreAddin.CustomEvents
{
    /// <summary>
    /// Starts and stops every custom event source of the add-in together.
    /// </summary>
    public class CustomEvents
    {
        private static readonly Lazy<CustomEvents> InstanceLazy = new Lazy<CustomEvents>(() => new CustomEvents());

        private readonly List<ICustomEventSource> _sources = new List<ICustomEventSource>
        {
            AudioMonitor.Instance
        };

        public static CustomEvents Instance => InstanceLazy.Value;

        public void Start()
        {
            _sources.ForEach(source => source.Start());
        }

        public void Stop()
        {
            _sources.ForEach(source => source.Stop());
        }
    }
}
