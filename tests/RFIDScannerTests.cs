/*
 * Checks the RFIDScanner library end to end against a simulated reader, and its decoders on fixed
 * bytes. Each RFIDScannerTests instance builds its own SimulatedReader, puts it in range and gives
 * it an id and address that no other instance has. It then drives the scanner through Open,
 * commands and polling. It reads what came back from three places: the queue that
 * DataReceivedHandler fills, the reader's own state, and the exceptions thrown. Dispose closes the
 * scanner and takes the reader out of range, so later scans never find it. DecodingTests needs no
 * reader and feeds byte arrays straight to the static decoders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GARSAVIA.ZENLETOR.handy;
using VelvoVik.Stubs;
using Xunit;

namespace GARSAVIA.ZENLETOR.handy.Tests
{
    // Each test has a reader of its own in range, with an id and address no other test uses.
    public class RFIDScannerTests : IDisposable
    {
        /// <summary>
        /// Counts the readers made so far. Interlocked makes each constructor get a distinct n,
        /// even if test instances are built concurrently, so ids and addresses never repeat.
        /// </summary>
        private static int sNextReader;

        private readonly SimulatedReader mReader;
        private readonly RFIDScanner mScanner = new RFIDScanner();
        private readonly ConcurrentQueue<TagInformation> mTags = new ConcurrentQueue<TagInformation>();

        public RFIDScannerTests()
        {
            var n = (uint)Interlocked.Increment(ref sNextReader);
            // For example, the third instance gets id A0B0C003 and address 0x0A000003.
            mReader = new SimulatedReader(0xA0B0C000 + n, 0x0000_0A00_0000 + n).PutInRange();
            mScanner.DataReceivedHandler = (sender, tag) => mTags.Enqueue(tag);
        }

        /// <summary>
        /// Always eight uppercase hex digits. OpenScansForTheReaderById lowercases it, so that test
        /// checks that Open ignores case.
        /// </summary>
        private string Id => mReader.Id.ToString("X8");

        public void Dispose()
        {
            // Close comes before the reader leaves range, so the scanner lets go of a reader that
            // is still there.
            mScanner.Close();
            mReader.Dispose();
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls the condition for up to 5 seconds, and fails the test if it is still false by
            // then.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        [Fact]
        public void ScanReportsReaderUntilStopped()
        {
            mReader.EpcLength = 16;
            var found = new ConcurrentQueue<(string Id, DeviceInformation Info)>();
            mScanner.StartScanDevices((id, info) => found.Enqueue((id, info)));
            WaitFor(() => found.Any(f => f.Id == Id));
            mScanner.StopScanDevices();
            // The watcher may be partway through a 100 ms round when the scan stops. The 200 ms
            // pause lets that round finish before the count is taken, and the next 300 ms must
            // then add nothing.
            Thread.Sleep(200);
            var count = found.Count;
            Thread.Sleep(300);

            Assert.Equal(count, found.Count);
            var ours = found.First(f => f.Id == Id).Info;
            Assert.Equal(Id, ours.DeviceId);
            // The scanner takes the EPC length from the advertisement, which carries the 16 set on
            // the reader above.
            Assert.Equal(16u, ours.EPCLength);
        }

        [Fact]
        public async Task OpenScansForTheReaderById()
        {
            await mScanner.Open(Id.ToLower());

            Assert.True(mScanner.IsOpened());
        }

        [Fact]
        public async Task OpenRejectsShortIdAndTimesOutOnUnknownReader()
        {
            // Dropping two characters leaves a six-digit id, which is expected to fail as an
            // argument before any scan starts.
            var e = await Assert.ThrowsAsync<RFIDScannerException>(() => mScanner.Open(Id.Substring(2)));
            Assert.Equal(RFIDScannerException.ErrorCode.IllegalArgument, e.Code);

            // No reader in range has this id, so the scan finds nothing and Open is expected to
            // give up with Timeout.
            e = await Assert.ThrowsAsync<RFIDScannerException>(() => mScanner.Open("0BADF00D"));
            Assert.Equal(RFIDScannerException.ErrorCode.Timeout, e.Code);

            // Its indications can't be switched on: no reply would ever arrive.
            mReader.Indicates = false;
            e = await Assert.ThrowsAsync<RFIDScannerException>(() => mScanner.Open(Id));
            // With Indicates false, the descriptor write returns ProtocolError, and the scanner is
            // expected to report InvalidOperation and stay closed.
            Assert.Equal(RFIDScannerException.ErrorCode.InvalidOperation, e.Code);
            Assert.False(mScanner.IsOpened());
        }

        [Fact]
        public async Task ConnectionChangesReachHandlerAndLinkLossCloses()
        {
            var changes = new ConcurrentQueue<bool>();
            mScanner.ConnectStatusReceivedHandler = (sender, connected) => changes.Enqueue(connected);
            await mScanner.Open(Id);
            // The first change, true, comes from Open itself.
            WaitFor(() => changes.Count == 1);

            mReader.SwitchOff();
            // SwitchOff drops the link only after its 500 ms supervision timeout, and that drop
            // raises the second change, false.
            WaitFor(() => changes.Count == 2);

            Assert.Equal(new[] { true, false }, changes);
            Assert.False(mScanner.IsOpened());
        }

        [Fact]
        public async Task CloseDisconnectsAndLaterCommandsThrowClosed()
        {
            await mScanner.Open(Id);
            mScanner.Close();

            Assert.False(mScanner.IsOpened());
            var e = await Assert.ThrowsAsync<RFIDScannerException>(() => mScanner.GetInformation());
            Assert.Equal(RFIDScannerException.ErrorCode.Closed, e.Code);
        }

        [Fact]
        public async Task CommandWhileReaderIsOffTimesOut()
        {
            await mScanner.Open(Id);
            // Once the reader is off, the device is no longer Reachable and the command write
            // returns Unreachable. The scanner is expected to surface this as TimeoutException.
            mReader.SwitchOff();

            await Assert.ThrowsAsync<TimeoutException>(() => mScanner.StartPolling());
        }

        [Fact]
        public async Task SetTimeSetsReaderClockAndRejectsTimesBeforeSixteenSeconds()
        {
            await mScanner.Open(Id);
            var time = new DateTimeOffset(2031, 5, 6, 7, 8, 9, TimeSpan.Zero);
            await mScanner.SetTime(time);

            // The clock runs on from the moment it was set, so up to 2 seconds of drift is
            // allowed.
            Assert.InRange((mReader.Clock - time).TotalSeconds, 0, 2);
            // Fifteen seconds after the epoch is below the limit the test name gives, so the
            // scanner is expected to reject it with IllegalArgument.
            var e = await Assert.ThrowsAsync<RFIDScannerException>(() => mScanner.SetTime(DateTimeOffset.FromUnixTimeSeconds(15)));
            Assert.Equal(RFIDScannerException.ErrorCode.IllegalArgument, e.Code);
        }

        [Fact]
        public async Task GetInformationDecodesReaderReply()
        {
            // State 0x81 sets bit0, so records are stored, and bit7, the battery warning. Bits 1
            // and 2 are clear, which means charging and cable connected.
            mReader.State = 0x81;
            // Settings 0x6A is binary 0110 1010, which sets BLE, buzzer, LED and RF key, and
            // leaves USB, vibrator and power key clear.
            mReader.Settings = 0x6A;
            // Policy 0x42 puts 2 in the low nibble and sets bit6, working on time. Bit7 is clear,
            // so the RSSI monitor is off.
            mReader.Policy = 0x42;
            // On the 153..210 scale, (181 - 153) / 57 × 100 = 49.1, which the assertion below
            // expects as 49.
            mReader.Battery = 181;
            await mScanner.Open(Id);
            var time = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
            await mScanner.SetTime(time);

            var info = await mScanner.GetInformation();

            Assert.Equal(Id, info.DeviceId);
            Assert.True(info.HasTagRecords && info.IsBatteryCharging && info.IsCableConnected && info.IsBatteryWarning);
            Assert.True(info.IsBLEControlEnabled && info.IsBuzzerEnabled && info.IsLEDEnabled && info.IsRFKeyEnabled);
            Assert.False(info.IsUSBControlEnabled || info.IsVibratorEnabled || info.IsPowerKeyEnabled || info.IsRssiMonitorEnabled);
            Assert.Equal(ReadPolicy.Depulication, info.PollingPolicy);
            Assert.True(info.IsWorkingOnTime);
            Assert.Equal(49, info.BatteryRemaining);
            Assert.Equal(12u, info.EPCLength);
            Assert.InRange((info.Timestamp - time).TotalSeconds, 0, 2);

            // No reply comes: the command times out.
            mReader.Indicates = false;
            var unanswered = mScanner.GetInformation();
            // Waits up to 15 s for the unanswered command to end by itself, so the scanner's own
            // timeout must fall within that window.
            Assert.Same(unanswered, await Task.WhenAny(unanswered, Task.Delay(15000)));
            await Assert.ThrowsAsync<TimeoutException>(() => unanswered);
        }

        [Fact]
        public async Task GetRecordCountHandsStoredTagsToHandler()
        {
            mReader.Records.Enqueue(Convert.FromHexString("E28011700000020A1B2C3D4E"));
            mReader.Records.Enqueue(Convert.FromHexString("300833B2DDD9014000000001"));
            await mScanner.Open(Id);

            Assert.Equal(2, await mScanner.GetRecordCount());
            WaitFor(() => mTags.Count == 2);
            Assert.Equal(new[] { "E28011700000020A1B2C3D4E", "300833B2DDD9014000000001" }, mTags.Select(t => t.Epc));
            // The 12-byte EPC is 6 words, so its PC byte is 6 << 3 = 0x30 and its PC word is 3000.
            Assert.Equal("3000", mTags.First().Pcbit);

            // A load whose reads fail ends, and the next count loads the records.
            mReader.Records.Enqueue(Convert.FromHexString("E2801170000002"));
            mReader.TagDataReadable = false;
            // Any exception is accepted here. While reads fail, ReadTagData never runs, so the
            // record stays queued in Records.
            await Record.ExceptionAsync(() => mScanner.GetRecordCount());
            Thread.Sleep(300);
            mReader.TagDataReadable = true;
            // The failed load must not stop the next count: the record is still stored, and this
            // count loads it.
            Assert.Equal(1, await mScanner.GetRecordCount());
            WaitFor(() => mTags.Count == 3);
        }

        // The long tag does not fit one message: the rest of it is read through FF82.
        [Fact]
        public async Task PollingReportsEachTagUntilStopped()
        {
            const string shortEpc = "E2000017221101441890ABCD";
            const string longEpc = "E200001722110144189000112233445566778899AABBCCDD";
            // The 12-byte EPC gives 2 + 12 = 14 bytes of tag data, which fits in the first
            // message.
            mReader.Field.Enqueue(new SimulatedTag(Convert.FromHexString(shortEpc)));
            // The 24-byte EPC gives 26 bytes with PC word 6000. The first 18 bytes go in message
            // 0x0, and the remaining 8 are read through FF82.
            mReader.Field.Enqueue(new SimulatedTag(Convert.FromHexString(longEpc)));
            await mScanner.Open(Id);

            await mScanner.StartPolling();
            WaitFor(() => mTags.Count == 2);
            await mScanner.StopPolling();
            // This tag joins the field after polling stopped. The 300 ms wait gives the ended poll
            // loop time it would need to report the tag, so finding none shows it is not reported.
            mReader.Field.Enqueue(new SimulatedTag(Convert.FromHexString("AAAA")));
            Thread.Sleep(300);

            // The long tag needs a further read, so the two may arrive in either order. Sorting by
            // length makes the comparison independent of arrival order.
            Assert.Equal(new[] { shortEpc, longEpc }, mTags.Select(t => t.Epc).OrderBy(e => e.Length));
            Assert.Contains(mTags, t => t.Pcbit == "6000");
        }

        // With the RSSI monitor on, the reader sends message 0x2 with the strengths, the tag through FF82.
        [Fact]
        public async Task PollingWithRssiMonitorReportsSignalStrength()
        {
            mReader.Policy = 0x80;
            // The strength byte 0x5A is expected to come back as an Rssi of -57.
            mReader.Field.Enqueue(new SimulatedTag(Convert.FromHexString("E2000017221101441890ABCD"), 0x5A));
            await mScanner.Open(Id);

            await mScanner.StartPolling();
            WaitFor(() => mTags.Count == 1);

            Assert.Equal("E2000017221101441890ABCD", mTags.Single().Epc);
            Assert.Equal(-57, mTags.Single().Rssi);
        }

        [Fact]
        public async Task SendDirectCommandReturnsReaderReply()
        {
            await mScanner.Open(Id);
            var command = new BLECommandBuilder(0x10);

            var data = await mScanner.SendDirectCommand(command.Build(), new byte[0]);

            Assert.Equal(ResponseData.STATUS_SUCCEEDED, data.Status);
            // The reply to command 0x10 is the reader's information block, whose first four bytes
            // are the id in big-endian order.
            Assert.Equal(Id, Convert.ToHexString(data.OtherInfo, 0, 4));
        }
    }

    public class DecodingTests
    {
        [Fact]
        public void DeviceInformationClampsBatteryAndDecodesPolicy()
        {
            // Battery 100 is below the 153 floor, so it is expected to clamp to 0 %. Byte 4, 0x06,
            // sets bits 1 and 2, meaning not charging and no cable.
            var bytes = new byte[] { 0x12, 0x34, 0xAB, 0xCD, 0x06, 0x00, 0x03, 100, 12, 0, 0, 0, 0, 0 };
            var low = DeviceInformation.ValueOf(bytes);
            bytes[6] = 0x01;
            // 250 is above the 210 ceiling, so it is expected to clamp to 100 %.
            bytes[7] = 250;
            var high = DeviceInformation.ValueOf(bytes);
            var advertised = DeviceInformation.FromAdvertise(bytes);

            Assert.Equal(0, low.BatteryRemaining);
            Assert.Equal(ReadPolicy.Toggle, low.PollingPolicy);
            Assert.Equal(100, high.BatteryRemaining);
            Assert.Equal(ReadPolicy.Once, high.PollingPolicy);
            Assert.Equal("1234ABCD", advertised.DeviceId);
            Assert.Equal(ReadPolicy.Once, advertised.PollingPolicy);
            Assert.False(advertised.IsBatteryCharging || advertised.IsCableConnected);
            Assert.Contains("DeviceId=1234ABCD", high.ToString());
            Assert.Contains("BatteryRemaining=100", high.ToString());
        }

        [Fact]
        public void TagInformationAndResponseDataDecode()
        {
            // The first PC byte is 0x10, so 0x10 >> 3 = 2 words, and the EPC is the four bytes
            // that follow.
            var tag = TagInformation.ValueOf(new byte[] { 0x10, 0x00, 0xE2, 0x00, 0x12, 0x34 }, -60);

            Assert.Equal("1000", tag.Pcbit);
            Assert.Equal("E2001234", tag.Epc);
            Assert.Contains("Epc=E2001234, Rssi=-60", tag.ToString());
            Assert.Throws<TimeoutException>(() => new ResponseData(ResponseData.STATUS_ERR_TIMEOUT, null).ThrowException());
            Assert.Throws<Exception>(() => new ResponseData(ResponseData.STATUS_ERR_UNEXPECTED, null).ThrowException());
            // A succeeded status must not throw, so this line asserts by completing.
            new ResponseData(ResponseData.STATUS_SUCCEEDED, null).ThrowException();
        }
    }
}
