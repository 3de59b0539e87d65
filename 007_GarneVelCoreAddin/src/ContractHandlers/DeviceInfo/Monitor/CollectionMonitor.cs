/*
 * Wraps a PDH query handle that derived monitors add counters to, and turns one counter's
 * per-instance values into a dictionary keyed by instance name. The constructor opens the query
 * and Dispose closes it, and subclasses reach the handle through Query. Both sampling methods use
 * the two-call PDH pattern: a sizing call with a null buffer, then a fill call into unmanaged
 * memory whose items are read one by one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Vanara.Extensions;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.DeviceInfo.Monitor
{
    internal abstract class CollectionMonitor : IDisposable
    {
        #region Constructor
        protected CollectionMonitor()
        {
            Pdh.PdhOpenQuery(null, IntPtr.Zero, out _query);
        }
        #endregion

        #region Dispose
        public virtual void Dispose()
        {
            Pdh.PdhCloseQuery(_query);
            _query.Dispose();
        }
        #endregion

        #region Public & Protected Properties
        protected Pdh.SafePDH_HQUERY Query => _query;
        #endregion

        #region Private Methods

        /// <summary>
        /// Stride between consecutive items in the buffer PDH fills; item i is read at byte offset
        /// i * ItemSize.
        /// </summary>
        static readonly int ItemSize = Marshal.SizeOf<Pdh.PDH_FMT_COUNTERVALUE_ITEM>();

        protected Dictionary<string, double> SampleSkipZero(Pdh.SafePDH_HCOUNTER counter)
        {
            uint bufferSize = 0;
            // This first call passes a zero size and a null buffer, so it only reports the needed
            // byte count through bufferSize.
            Pdh.PdhGetFormattedCounterArray(counter, Pdh.PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize, out _, IntPtr.Zero);

            var buffer = Marshal.AllocHGlobal((int)bufferSize);

            // The second call fills the allocated buffer, and itemCount tells how many instance
            // items it holds.
            Pdh.PdhGetFormattedCounterArray(counter, Pdh.PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize, out uint itemCount, buffer);

            var dictionary = new Dictionary<string, double>();

            for (var i = 0; i < (long) itemCount; i++)
            {
                var item = buffer.ToStructure<Pdh.PDH_FMT_COUNTERVALUE_ITEM>(default(SizeT), i * ItemSize);

                // Only positive values are kept, so idle instances at 0 are dropped; values {A: 0,
                // B: 3.5} yield {B: 3.5}.
                if (item.FmtValue.doubleValue > 0)
                {
                    // The indexer assignment means a repeated instance name keeps its last value
                    // instead of throwing.
                    dictionary[item.szName] = item.FmtValue.doubleValue;
                }
            }

            // Freed only after the loop, once every item, name included, has been marshalled into
            // managed objects.
            Marshal.FreeHGlobal(buffer);

            return dictionary;
        }

        /// <summary>
        /// Same two-call read as SampleSkipZero, but every instance is kept, zeros included.
        /// </summary>
        protected Dictionary<string, double> Sample(Pdh.SafePDH_HCOUNTER counter)
        {
            uint bufferSize = 0;
            Pdh.PdhGetFormattedCounterArray(counter, Pdh.PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize, out _, IntPtr.Zero);

            var buffer = Marshal.AllocHGlobal((int)bufferSize);

            Pdh.PdhGetFormattedCounterArray(counter, Pdh.PDH_FMT.PDH_FMT_DOUBLE, ref bufferSize, out uint itemCount, buffer);

            var dictionary = new Dictionary<string, double>();

            for (var i = 0; i < (long)itemCount; i++)
            {
                var item = buffer.ToStructure<Pdh.PDH_FMT_COUNTERVALUE_ITEM>(default(SizeT), i * ItemSize);

                dictionary[item.szName] = item.FmtValue.doubleValue;
            }

            Marshal.FreeHGlobal(buffer);

            return dictionary;
        }


        #endregion

        #region Variables Declaration
        /// <summary>
        /// Owned by this instance and released in Dispose.
        /// </summary>
        readonly Pdh.SafePDH_HQUERY _query;
        #endregion
    }
}
