// Stand-in for the Windows Runtime API, Windows.Devices.Bluetooth with its Advertisement and
// GenericAttributeProfile namespaces (and Windows.Foundation.TypedEventHandler): only the members that
// VelvoVik calls, with their names and shapes, so that the same source builds here. Behind them is the
// radio of SimulatedReader.cs, the stand-in for the reader device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelvoVik.Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private GattCharacteristic mIndicating;

        private BluetoothLEDevice(SimulatedReader reader)
        {
            Reader = reader;
        }

        internal SimulatedReader Reader { get; }

        internal bool Reachable => ConnectionStatus == BluetoothConnectionStatus.Connected && Reader.IsOn;

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var reader = SimulatedReader.InRange().FirstOrDefault(r => r.Address == bluetoothAddress);
            return Task.FromResult(reader == null ? null : new BluetoothLEDevice(reader));
        }

        // Asking for the services connects the link.
        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            if (!Reader.IsOn)
            {
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
            }
            // Connecting here raises no ConnectionStatusChanged in this stub, unlike Windows,
            // which raises that event when the status becomes Connected. Only Drop raises it.
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            Reader.Links.TryAdd(this, 0);
            var services = serviceUuid == SimulatedReader.ServiceUuid ? new[] { new GattDeviceService(this) } : new GattDeviceService[0];
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        internal void SetIndicating(GattCharacteristic characteristic, bool on)
        {
            mIndicating = on ? characteristic : null;
        }

        internal void Indicate(byte[] message)
        {
            if (Reachable && Reader.Indicates)
            {
                mIndicating?.RaiseValueChanged(message);
            }
        }

        // The reader has gone silent: the link drops.
        internal void Drop()
        {
            if (ConnectionStatus == BluetoothConnectionStatus.Connected)
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                ConnectionStatusChanged?.Invoke(this, null);
            }
        }

        public void Dispose()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            Reader.Links.TryRemove(this, out _);
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }

        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice mDevice;

        internal GattDeviceService(BluetoothLEDevice device)
        {
            mDevice = device;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            if (!mDevice.Reachable)
            {
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
            }
            var characteristics = SimulatedReader.CharacteristicUuids.Contains(characteristicUuid)
                ? new[] { new GattCharacteristic(mDevice) } : new GattCharacteristic[0];
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
        }

        // Holds nothing of its own to release.
        public void Dispose()
        {
        }
    }

    // Which characteristic it is, only its caller knows: the reader takes commands by WriteValueAsync,
    // hands out tag data by ReadValueAsync and sends its messages through the one that indicates.
    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice mDevice;

        internal GattCharacteristic(BluetoothLEDevice device)
        {
            mDevice = device;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!mDevice.Reachable)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            if (!mDevice.Reader.Indicates)
            {
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            }
            // Notify counts as off in this stub, unlike Windows, where it subscribes to
            // notifications. A device also keeps only one characteristic that raises ValueChanged.
            var on = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Indicate;
            mDevice.SetIndicating(this, on);
            if (on)
            {
                mDevice.Reader.IndicationsOn();
            }
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            if (!mDevice.Reachable)
            {
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            }
            mDevice.Reader.Command(((ByteBuffer)value).Bytes);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// cacheMode is ignored in this stub: every read takes a fresh piece from the reader. On
        /// Windows, Cached may return the value the system already holds.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            if (!mDevice.Reachable)
            {
                return Task.FromResult(new GattReadResult(GattCommunicationStatus.Unreachable, null));
            }
            if (!mDevice.Reader.TagDataReadable)
            {
                return Task.FromResult(new GattReadResult(GattCommunicationStatus.ProtocolError, null));
            }
            return Task.FromResult(new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(mDevice.Reader.ReadTagData())));
        }

        internal void RaiseValueChanged(byte[] message)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(message)));
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive,
        Active,
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopped,
    }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }

        public IBuffer Data { get; set; }
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        internal BluetoothLEAdvertisementDataSection(byte[] data)
        {
            Data = new ByteBuffer(data);
        }

        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        /// <summary>
        /// Advertisements built by the reader leave this list empty in this stub, unlike Windows,
        /// which fills it from the manufacturer-specific data section. The watcher's filter reads
        /// DataSections[2] instead.
        /// </summary>
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();

        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();
    }

    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = bluetoothAddress;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource mListening;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        // Hears each reader in range that passes the filter, every 100 ms, until stopped.
        public void Start()
        {
            if (Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            mListening = new CancellationTokenSource();
            var token = mListening.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    foreach (var reader in SimulatedReader.InRange())
                    {
                        var advertisement = reader.Advertise();
                        if (!token.IsCancellationRequested && Passes(advertisement.DataSections[2].Data))
                        {
                            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(reader.Address, advertisement));
                        }
                    }
                    await Task.Delay(100);
                }
            });
        }

        public void Stop()
        {
            mListening?.Cancel();
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }

        // Each entry must match: the company id, then the entry's data, where set, at the start of the rest.
        private bool Passes(IBuffer manufacturerSection)
        {
            var bytes = ((ByteBuffer)manufacturerSection).Bytes;
            return AdvertisementFilter.Advertisement.ManufacturerData.ToArray().All(filter =>
                filter.CompanyId == (bytes[0] | bytes[1] << 8)
                && (filter.Data == null || bytes.Skip(2).Take((int)filter.Data.Length).SequenceEqual(((ByteBuffer)filter.Data).Bytes)));
        }
    }
}
