// Stand-in for the WinRT namespace Windows.Devices.Bluetooth.Advertisement: the Bluetooth LE
// advertisement watcher and its filter. This machine has no Bluetooth radio the stand-in can
// reach, so a started watcher is aborted at once and receives no advertisement.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopping,
        Stopped,
        Aborted
    }

    public class BluetoothLEAdvertisementDataSection
    {
        public byte DataType { get; set; }
        public IBuffer Data { get; set; }
    }

    public class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; set; } = new BluetoothLEAdvertisement();
    }

    public class BluetoothSignalStrengthFilter
    {
        public TimeSpan? SamplingInterval { get; set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; set; }
        public ulong BluetoothAddress { get; set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public BluetoothSignalStrengthFilter SignalStrengthFilter { get; set; } = new BluetoothSignalStrengthFilter();
        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new BluetoothLEAdvertisementFilter();
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>No radio: the watcher aborts, as Windows aborts it when the radio is off or missing.</summary>
        public void Start() => Status = BluetoothLEAdvertisementWatcherStatus.Aborted;

        public void Stop() => Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
    }
}
