// Stand-in for the reader device (BUD-01, the handheld Bluetooth LE RFID reader): a plain simulated reader,
// no firmware. A test or the example makes one and puts it in range; then it advertises, connects through
// the stand-in of the Windows Bluetooth LE API beside this file, and answers commands and sends messages
// from the state it holds, as ../shared/reader-protocol.md describes.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace VelvoVik.Stubs
{
    // A tag in the reader's field: its EPC, and the two signal strength nibbles of its RSSI report.
    public sealed record SimulatedTag(byte[] Epc, byte Strength = 0);

    public sealed class SimulatedReader : IDisposable
    {
        internal static readonly Guid ServiceUuid = new Guid("B316FF80-7BEE-4ACF-867F-CDE99D1A6C28");
        internal static readonly Guid[] CharacteristicUuids = Enumerable.Range(1, 4)
            .Select(i => new Guid($"B316FF8{i}-7BEE-4ACF-867F-CDE99D1A6C28")).ToArray();

        // How long the host takes to notice that a reader switched off has gone silent.
        private static readonly TimeSpan LinkSupervisionTimeout = TimeSpan.FromMilliseconds(500);

        private static readonly List<SimulatedReader> sInRange = new List<SimulatedReader>();

        private readonly ConcurrentQueue<byte[]> mTagDataPieces = new ConcurrentQueue<byte[]>();
        private readonly object mOutboxLock = new object();
        private Task mOutbox = Task.CompletedTask;
        private DateTimeOffset mClockSetTo = DateTimeOffset.UnixEpoch;
        private DateTimeOffset mClockSetAt = DateTimeOffset.UtcNow;
        private int mPollingRun;

        public SimulatedReader(uint id, ulong address)
        {
            Id = id;
            Address = address;
        }

        public uint Id { get; }

        public ulong Address { get; }

        // bit0 has stored records, bit1 0 = charging, bit2 0 = cable connected, bit7 battery warning
        public byte State { get; set; } = 0x06;

        // bit0 USB, bit1 BLE, bit2 vibrator, bit3 buzzer, bit5 LED, bit6 RF key, bit7 power key
        public byte Settings { get; set; } = 0x02;

        // low nibble read policy, bit6 working on time, bit7 RSSI monitor
        public byte Policy { get; set; }

        // 153..210 is 0..100 %
        public byte Battery { get; set; } = 210;

        public byte EpcLength { get; set; } = 12;

        public ConcurrentQueue<SimulatedTag> Field { get; } = new ConcurrentQueue<SimulatedTag>();

        // EPCs of the tags read while offline
        public ConcurrentQueue<byte[]> Records { get; } = new ConcurrentQueue<byte[]>();

        public bool IsOn { get; private set; } = true;

        // false: FF84 sends no message, and switching its indications on fails.
        public bool Indicates { get; set; } = true;

        // false: reads of FF82 fail.
        public bool TagDataReadable { get; set; } = true;

        public DateTimeOffset Clock => mClockSetTo + (DateTimeOffset.UtcNow - mClockSetAt);

        internal ConcurrentDictionary<BluetoothLEDevice, byte> Links { get; } = new ConcurrentDictionary<BluetoothLEDevice, byte>();

        internal static SimulatedReader[] InRange()
        {
            lock (sInRange)
            {
                return sInRange.ToArray();
            }
        }

        public SimulatedReader PutInRange()
        {
            lock (sInRange)
            {
                sInRange.Add(this);
            }
            return this;
        }

        // Out of range: no longer advertised nor found by its address.
        public void Dispose()
        {
            lock (sInRange)
            {
                sInRange.Remove(this);
            }
        }

        public void SwitchOff()
        {
            IsOn = false;
            Dispose();
            Task.Delay(LinkSupervisionTimeout).ContinueWith(_ =>
            {
                foreach (var link in Links.Keys)
                {
                    link.Drop();
                }
            });
        }

        internal BluetoothLEAdvertisement Advertise()
        {
            var advertisement = new BluetoothLEAdvertisement();
            advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(new byte[] { 0x06 }));
            advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(new byte[] { 0x0A, 0x18 }));
            var manufacturer = new byte[] { 0x54, 0x03 }.Concat(Information().Take(9)).Concat(new byte[4]).ToArray();
            advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(manufacturer));
            return advertisement;
        }

        internal void IndicationsOn()
        {
            Send(0x8, new byte[0]);
        }

        // A write of [0x40, command, parameters, padding].
        internal void Command(byte[] bytes)
        {
            if (bytes[0] != 0x40)
            {
                return;
            }
            switch (bytes[1])
            {
                case 0x10:
                    Send(0x7, Information());
                    break;
                case 0x11:
                    mClockSetTo = DateTimeOffset.FromUnixTimeSeconds(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(2)));
                    mClockSetAt = DateTimeOffset.UtcNow;
                    break;
                case 0x23:
                    var run = ++mPollingRun;
                    Task.Run(() => Poll(run));
                    break;
                case 0x24:
                    mPollingRun++;
                    break;
                case 0x25:
                    var count = new byte[2];
                    BinaryPrimitives.WriteUInt16LittleEndian(count, (ushort)Records.Count);
                    Send(0x9, count);
                    break;
            }
        }

        // One piece of tag data a read: what is left of a tag being reported, else the next stored record.
        internal byte[] ReadTagData()
        {
            if (mTagDataPieces.IsEmpty && Records.TryDequeue(out var record))
            {
                Queue(TagData(record));
            }
            return mTagDataPieces.TryDequeue(out var piece) ? piece : new byte[2];
        }

        private byte[] Information()
        {
            var info = new byte[14];
            BinaryPrimitives.WriteUInt32BigEndian(info, Id);
            info[4] = State;
            info[5] = Settings;
            info[6] = Policy;
            info[7] = Battery;
            info[8] = EpcLength;
            BinaryPrimitives.WriteUInt32LittleEndian(info.AsSpan(10), (uint)Clock.ToUnixTimeSeconds());
            return info;
        }

        // Each tag in the field is reported once, until polling stops.
        private async Task Poll(int run)
        {
            var reported = new HashSet<SimulatedTag>();
            while (run == mPollingRun && IsOn)
            {
                foreach (var tag in Field)
                {
                    if (run == mPollingRun && reported.Add(tag))
                    {
                        Report(tag);
                    }
                }
                await Task.Delay(50);
            }
        }

        private void Report(SimulatedTag tag)
        {
            var data = TagData(tag.Epc);
            if ((Policy & 0x80) == 0)
            {
                var first = Math.Min(data.Length, 18);
                Queue(data.Skip(first).ToArray());
                Send(0x0, data.Take(first).ToArray());
            }
            else
            {
                Queue(data);
                Send(0x2, new byte[] { tag.Strength, 0 });
            }
        }

        // The PC word, its first byte's top 5 bits the EPC length in words, then the EPC.
        private static byte[] TagData(byte[] epc)
        {
            var words = (epc.Length + 1) / 2;
            var data = new byte[2 + words * 2];
            data[0] = (byte)(words << 3);
            epc.CopyTo(data, 2);
            return data;
        }

        // Tag data for reads of FF82, in pieces of at most 9 words: [header, n, n words].
        private void Queue(byte[] data)
        {
            for (int i = 0; i < data.Length; i += 18)
            {
                var piece = data.Skip(i).Take(18).ToArray();
                mTagDataPieces.Enqueue(new byte[] { 0x00, (byte)(piece.Length / 2) }.Concat(piece).ToArray());
            }
        }

        // A message [kind, n, n words], indicated in order to each link that listens.
        private void Send(byte kind, byte[] data)
        {
            var message = new byte[] { kind, (byte)(data.Length / 2) }.Concat(data).ToArray();
            lock (mOutboxLock)
            {
                mOutbox = mOutbox.ContinueWith(_ =>
                {
                    foreach (var link in Links.Keys)
                    {
                        link.Indicate(message);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}
