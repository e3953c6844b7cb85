/*
 * Finds small RFID readers over Bluetooth LE and exchanges fixed 20-byte commands and replies with
 * them. Scanning filters advertisements by company id, parses each into a DeviceInformation and
 * caches its device id against the Bluetooth address; Open uses that cache, scanning for up to 10
 * seconds if needed, then picks up the reader service and three characteristics and enables
 * indications on the message characteristic. SendDirectCommand writes to the command
 * characteristic and, for the two read commands, polls mRespData until Charactristic_ValueChanged
 * fills it from an indication. Both sides share mRespData, so commands go one at a time. Tag data
 * announced by indications is pulled from the tag-info characteristic by ReadTagInformation and
 * handed to callbacks on new threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;

namespace GARSAVIA.ZENLETOR.handy
{
    public partial class RFIDScanner
    {
        // *************************************************
        // 定数群
        // *************************************************

        // ***** スキャナ アドバタイズ関連 *****

        // UUID (小型RFIDリーダ)
        private const ushort ZENLETOR_UUID = 0x180A;

        // 会社のID
        private const ushort COMPANY_ID = 0x0354;

        // 製造者（会社）のカスタムデータ
        private readonly byte[] ADVERTISE_PREFIX = { 0x54, 0x03 };

        // ***** GATT関連 *****

        // リーダサービスID
        private const string UUID_READER_SERVICE = "B316FF80-7BEE-4ACF-867F-CDE99D1A6C28";
        // リーダ制御UUID
        private const string UUID_COMMAND_CODE = "B316FF81-7BEE-4ACF-867F-CDE99D1A6C28";
        // タグ情報報告UUID
        private const string UUID_TAG_INFO = "B316FF82-7BEE-4ACF-867F-CDE99D1A6C28";
        // その他情報報告UUID
        private const string UUID_OTHER_INFO = "B316FF83-7BEE-4ACF-867F-CDE99D1A6C28";
        // BUD-01応答UUID
        private const string UUID_READER_MESSAGE = "B316FF84-7BEE-4ACF-867F-CDE99D1A6C28";

        // ***** 小型RFIDリーダ向けコマンド *****

        // RTC時刻設定コマンド
        private const byte CMD_SET_TIME = 0x11;
        // ポーリング開始コマンド
        private const byte CMD_START_POLLING = 0x23;
        // ポーリング停止コマンド
        private const byte CMD_STOP_POLLING = 0x24;
        // 保存履歴件数確認コマンド
        private const byte CMD_GET_RECORDS_COUNT = 0x25;
        // 情報取得コマンド
        private const byte CMD_GET_INFORMATION = 0x10;

        /// <summary>
        /// Each request is 0x40 followed by the command code; SendDirectCommand takes index 1 as
        /// the command and pads the request plus its parameters with zeros to 20 bytes.
        /// REQ_START_POLLING carries one more byte, 0xFE, as part of the request itself.
        /// </summary>
        private readonly byte[] REQ_SET_TIME            = {0x40 , CMD_SET_TIME};
        private readonly byte[] REQ_START_POLLING       = {0x40 , CMD_START_POLLING, 0xFE};
        private readonly byte[] REQ_STOP_POLLING        = {0x40 , CMD_STOP_POLLING };
        private readonly byte[] REQ_GET_RECORDS_COUNT   = {0x40 , CMD_GET_RECORDS_COUNT };
        private readonly byte[] REQ_GET_INFORMATION     = {0x40 , CMD_GET_INFORMATION };

        // ***************************
        // ** 電池残量計算関連 **
        // ***************************
        private const int BATT_LOWER_VALUE = 0x99;
        private const int BATT_UPPER_VALUE = 0xD2;
        /// <summary>
        /// Worked value: 0xD2 − 0x99 = 210 − 153 = 57.
        /// </summary>
        private const int BATT_DYNAMIC_RANGE = BATT_UPPER_VALUE - BATT_LOWER_VALUE;

        // ****************************
        // インスタンス変数群
        // ****************************
        private BluetoothLEAdvertisementWatcher mWatcher;
        /// <summary>
        /// IsOpened depends on this field being non-null and connected; Open sets it and Close
        /// disposes and clears it.
        /// </summary>
        private BluetoothLEDevice mBluetoothDevice;
        private GattDeviceService mService;

        /// <summary>
        /// Commands are written to mGattCommandCode, tag data is read from mGattTagInfo on demand,
        /// and mGattReaderMessage delivers the indications that Charactristic_ValueChanged decodes.
        /// </summary>
        private GattCharacteristic mGattCommandCode;
        private GattCharacteristic mGattTagInfo;
        private GattCharacteristic mGattReaderMessage;
        /// <summary>
        /// Maps the device id parsed from an advertisement to its 64-bit Bluetooth address.
        /// BleAdvertiseReceived fills it and Open reads it. The shown code only adds entries, so
        /// the first address seen for an id stays.
        /// </summary>
        private ConcurrentDictionary <string, ulong> mDeviceIdCache;

        // 最終コマンド
        private byte mLatestCommand;
        // 応答データ
        private ResponseData mRespData;

        // 保留中履歴読出し中フラグ
        private Boolean mLoadingStockTagRecords = false;

        // ****************************
        // パブリック変数
        // ****************************
        public DataReceived DataReceivedHandler { get; set; }
        /// <summary>
        /// StartScanDevices sets this and StopScanDevices clears it. While it is null,
        /// advertisements still fill mDeviceIdCache, which is how the scan inside Open finds a
        /// reader without reporting it.
        /// </summary>
        private ScanDeviceCallback ScanDeviceCallbackHandler { get; set; }
        public ConnectStatusReceived ConnectStatusReceivedHandler { get; set; }

        /// <summary>
        /// All three callbacks are invoked on threads created here or on thread-pool threads, never
        /// on the caller's thread, so handlers must marshal to a UI thread themselves.
        /// </summary>
        public delegate void ConnectStatusReceived(RFIDScanner sender, bool connected);
        public delegate void DataReceived(RFIDScanner sender, TagInformation tag);
        public delegate void ScanDeviceCallback(string deviceId, DeviceInformation info);

        /* ****************************************
        * 初期化処理
        * ****************************************/
        public RFIDScanner()
        {
            // スキャナ側からアドバタイズ―メント受信時のコールバック
            mWatcher = new BluetoothLEAdvertisementWatcher();
            // Subscribed once for the lifetime of the object. The advertisement filter is set
            // later, by StartScanDevices or Open, each time before the watcher starts.
            mWatcher.Received += BleAdvertiseReceived;
            // 能動的スキャン（つまりscan_req好き）
            mWatcher.ScanningMode = BluetoothLEScanningMode.Active;
            // キャッシュ
            mDeviceIdCache = new ConcurrentDictionary<string, ulong>();

        }

        /// <summary>
        /// Finalizer disconnects a reader that is still connected when the object is collected.
        /// </summary>
        ~RFIDScanner()
        {
            // 開いてた場合は切る
            if (IsOpened())
            {
                Close();
            }
        }

        public Boolean IsOpened()
        {
            // The null test comes first so the status is read only on an existing device. A
            // dropped link reads as closed here even before ConnectionStatusChanged runs Close.
            return mBluetoothDevice != null && mBluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }

        /// <summary>
        /// 小型RFIDリーダのBluetooth LEからのスキャン
        /// </summary>
        /// <param name="callback"></param>
        public void StartScanDevices(ScanDeviceCallback callback)
        {
            // 既に検索中だったら戻る
            if (mWatcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                // An already running scan is left as it is, so the callback passed to this call is
                // not stored.
                return;
            }

            // The filter carries only the company id with no data bytes, unlike the one Open
            // builds, so it matches any reader advertising with that id.
            var manufacturerData = new BluetoothLEManufacturerData();
            manufacturerData.CompanyId = COMPANY_ID;

            // Cleared first, because Open may have left a filter holding a single reader's id
            // bytes that would otherwise narrow this scan.
            mWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Clear();
            mWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(manufacturerData);

            ScanDeviceCallbackHandler = callback;
            mWatcher.Start();
        }

        /// <summary>
        /// Bluetooth LEアドバタイズメント（スキャン）時のコールバック
        /// </summary>
        /// BLEからアドバタイズを受け取ったときに呼び出されます。
        /// <param name="sender">送信元のArgsです</param>
        /// <param name="args">送信元からの変数です</param>
        private void BleAdvertiseReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // At least three sections are required: section 1 must begin with ZENLETOR_UUID, and
            // section 2 holds the manufacturer payload.
            var dataSections = args.Advertisement.DataSections;

            // セクションが3つ未満ならやめとく
            if (dataSections.Count < 3)
            {
                return;
            }


            // BUD-01のセクションでないならやめとく
            using (var reader = DataReader.FromBuffer(dataSections[1].Data))
            {
                
                // Little-endian order makes the two bytes 0x0A, 0x18 read as 0x180A, matching how
                // ZENLETOR_UUID is written.
                reader.ByteOrder = ByteOrder.LittleEndian;

                var uuid = reader.ReadUInt16();
                if (uuid != ZENLETOR_UUID) return;
            }

            // 読み込み
            using (var reader = DataReader.FromBuffer(dataSections[2].Data))
            {
                // Section 2 must hold at least 15 bytes, because the copy below takes 13 bytes
                // starting at offset 2.
                byte[] dataArray = new byte[dataSections[2].Data.Length];
                reader.ReadBytes(dataArray);

                // 0 = advertise_preamble, 1 = reserved
                byte[] advertiseData = new byte[13];
                // Bytes at offsets 2 through 14 of the section are what
                // DeviceInformation.FromAdvertise parses.
                Array.Copy(dataArray, 2, advertiseData, 0, advertiseData.Length);
                var info = DeviceInformation.FromAdvertise(advertiseData);

                var deviceId = info.DeviceId;
                // Adding the id here is what ends the wait loop inside Open. Repeated
                // advertisements from the same reader leave the first cached address in place.
                if (!mDeviceIdCache.ContainsKey(deviceId)) {
                    mDeviceIdCache.TryAdd(deviceId, args.BluetoothAddress);
                }


                if (ScanDeviceCallbackHandler != null) {

                    // A new thread is created for every matching advertisement, so one reader may
                    // be reported many times. The handler is read again inside the thread with ?.
                    // because StopScanDevices may have cleared it by then.
                    Thread bleThread = new Thread(new ThreadStart(() =>
                    {
                        ScanDeviceCallbackHandler?.Invoke(deviceId, info);
                    }));
                    bleThread.Start();

                }


            }

        }

        /// <summary>
        /// スキャン終了
        /// </summary>
        public void StopScanDevices()
        {
            // The handler is cleared before the watcher stops, so threads already started see null
            // through their ?. check and report nothing.
            ScanDeviceCallbackHandler = null;
            mWatcher.Stop();
        }


        /// <summary>
        /// 接続処理
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public async Task Open(string deviceId)
        {
            // The id must be exactly 8 characters because it is split into four hex byte pairs for
            // the scan filter below.
            if (string.IsNullOrEmpty(deviceId) || deviceId.Length != 8)
            {
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument,
                    "deviceId は 8文字 である必要があります。");
            }
            // An open connection returns at once without comparing it to the requested deviceId.
            if (IsOpened()) return;

            // Uppercased before the cache lookup, so an id given in lower case still finds an
            // entry that was stored in upper case.
            deviceId = deviceId.ToUpper();

            // キャッシュ内にあるか
            if (!mDeviceIdCache.ContainsKey(deviceId))
            {
                // タイムアウト付きでスキャンする
                var manufacturerData = new BluetoothLEManufacturerData();
                manufacturerData.CompanyId = COMPANY_ID;

                using (var mnfData = new DataWriter())
                {
                    // Example: "0A1B2C3D" writes the bytes 0x0A, 0x1B, 0x2C and 0x3D in order. A
                    // non-hex pair makes Convert.ToByte throw FormatException.
                    for (int i = 0; i < deviceId.Length; i += 2)
                    {
                        mnfData.WriteByte(Convert.ToByte(deviceId.Substring(i, 2), 16));
                    }

                    // This filter holds the company id together with these four bytes, instead of
                    // the company id alone as in StartScanDevices.
                    manufacturerData.Data = mnfData.DetachBuffer();
                }

                mWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Clear();
                mWatcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(manufacturerData);

                // The wait runs on the thread pool: it starts the watcher, then checks the cache
                // every 200 ms for up to 10000 ms, which is 50 checks. It returns 0 when the id
                // never appeared.
                var address = await Task.Run(() =>
                {
                    mWatcher.Start();
                    var timeOut = 10000;
                    var addr = 0ul;
                    while (!mDeviceIdCache.ContainsKey(deviceId))
                    {
                        var interval = 200;
                        Thread.Sleep(interval);
                        timeOut -= interval;
                        if (timeOut <= 0)
                            break;
                    }
                    if (mDeviceIdCache.ContainsKey(deviceId))
                        addr = mDeviceIdCache[deviceId];
                    return addr;
                });
                // An address of 0 stands for "not found" and is reported as a timeout.
                if (address == 0)
                {
                    throw new RFIDScannerException(RFIDScannerException.ErrorCode.Timeout,
                        "小型RFIDリーダとの接続がタイムアウトしました");
                }
            }

            // The cached address is used whether it was already in the cache or was found just
            // above. A null device is reported as a timeout too.
            mBluetoothDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(mDeviceIdCache[deviceId]);
            if (mBluetoothDevice == null)
            {
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.Timeout,
                    "小型RFIDリーダとの接続がタイムアウトしました");
            }


            // 必要なサービスを取得
            var serviceResult = await mBluetoothDevice.GetGattServicesForUuidAsync(new Guid(UUID_READER_SERVICE));
            // Only the status is checked here; the first returned service is taken below.
            if (serviceResult.Status != GattCommunicationStatus.Success)
            {
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.InvalidOperation,
                    "小型RFIDリーダとの接続に失敗しました");
            }
            // isOpen collects failures from all three characteristic lookups, so each is attempted
            // and a single Close then releases whatever was obtained.
            var isOpen = true;

            mService = serviceResult.Services[0];

            // 必要なデータ通信用キャラクタリスティックを取得
            // コマンド送信用
            var chrResultCmd = await mService.GetCharacteristicsForUuidAsync(new Guid(UUID_COMMAND_CODE));
            if (chrResultCmd.Status == GattCommunicationStatus.Success)
            {
                mGattCommandCode = chrResultCmd.Characteristics[0];
            }
            else
            {
                isOpen = false;
            }


            // MSG送信用
            chrResultCmd = await mService.GetCharacteristicsForUuidAsync(new Guid(UUID_READER_MESSAGE));
            if (chrResultCmd.Status == GattCommunicationStatus.Success)
            {
                mGattReaderMessage = chrResultCmd.Characteristics[0];
                // The handler is attached before the descriptor write enables indications, so an
                // indication sent right after enabling is not missed.
                mGattReaderMessage.ValueChanged += Charactristic_ValueChanged;

                // GATTとの関係を確立する
                if (await mGattReaderMessage.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate) != GattCommunicationStatus.Success)
                {
                    isOpen = false;
                }
            }
            else
            {
                isOpen = false;
            }

            // データ送信用
            chrResultCmd = await mService.GetCharacteristicsForUuidAsync(new Guid(UUID_TAG_INFO));
            if (chrResultCmd.Status == GattCommunicationStatus.Success)
            {
                // No notifications are enabled on the tag-info characteristic; it is only read
                // when an indication on the message characteristic announces data.
                mGattTagInfo = chrResultCmd.Characteristics[0];
            }
            else
            {
                isOpen = false;
            }

            // キャラクタリスティック取得失敗
            if (!isOpen)
            {
                // Close releases the service and device obtained so far before the exception
                // leaves Open.
                Close();
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.InvalidOperation,
                    "小型RFIDリーダとの接続に失敗しました");
            }
        }


        /// <summary>
        /// 切断処理
        /// </summary>
        public void Close()
        {
            // Handlers are detached before disposal. ConnectionStatusChanged is attached only when
            // indication type 0x8 arrives, not in Open.
            if (mGattReaderMessage != null)
            {
                mGattReaderMessage.ValueChanged -= Charactristic_ValueChanged;
            }
            if (mBluetoothDevice != null)
            {
                mBluetoothDevice.ConnectionStatusChanged -= ConnectionStatusChanged;
            }
            mService?.Dispose();
            mBluetoothDevice?.Dispose();

            // Clearing the fields makes IsOpened false, so later commands throw the Closed error
            // in SendDirectCommand.
            mGattCommandCode = null;
            mGattTagInfo = null;
            mGattReaderMessage = null;
            mService = null;
            mBluetoothDevice = null;
        }

        /// <summary>
        /// デバイスの状態が変化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="obj"></param>
        private void ConnectionStatusChanged(BluetoothLEDevice sender, Object obj)
        {
            // On disconnect Close runs before the callback thread starts, so the handler already
            // sees IsOpened return false.
            var connected = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;
            if (!connected)
            {
                Close();
            }

            if (ConnectStatusReceivedHandler != null) {
                Thread bleThread = new Thread(new ThreadStart(()=>{
                    ConnectStatusReceivedHandler(this, connected);
                }));
                bleThread.Start();
            }
        }

        /// <summary>
        /// 時刻設定コマンド (UNIXエポック秒を入れる)
        /// </summary>
        /// <param name="datetime"></param>
        public async Task SetTime(DateTimeOffset datetime)
        {
            // Values below 16 seconds are rejected. The (int) cast keeps only the low 32 bits of
            // the seconds.
            long seconds = datetime.ToUnixTimeSeconds();
            // UNIXエポックからの秒数が 0x10 = 16(10進数) 未満ならエラー
            if (seconds < 0x10)
            {
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.IllegalArgument,
                    "1970/01/01 00:00:16(UTC)より過去は指定できません");
            }

            // BitConverter uses the machine's byte order, which is little-endian on Windows.
            // Example: the request becomes 0x40, 0x11, then four time bytes, then 14 zero bytes,
            // for 20 in total.
            byte[] param = BitConverter.GetBytes((int)seconds);
            var data = await SendDirectCommand(REQ_SET_TIME, param);

            if (data.Status != ResponseData.STATUS_SUCCEEDED)
            {
                data.ThrowException();
            }
        }

        /// <summary>
        /// 装置のメタデータを取得
        /// </summary>
        /// <returns>装置のメタデータ</returns>
        public async Task<DeviceInformation> GetInformation()
        {
            // CMD_GET_INFORMATION is one of the two commands that wait; its reply comes from
            // indication type 0x7, whose payload arrives here as OtherInfo.
            var data = await SendDirectCommand(REQ_GET_INFORMATION);
            if (data.Status != ResponseData.STATUS_SUCCEEDED)
            {
                data.ThrowException();
            }

            return DeviceInformation.ValueOf(data.OtherInfo);
        }


        public async Task<int> GetRecordCount()
        {
            var data = await SendDirectCommand(REQ_GET_RECORDS_COUNT);
            if (data.Status != ResponseData.STATUS_SUCCEEDED)
            {
                data.ThrowException();
            }
            // OtherInfo holds resp[2] and resp[3] from indication type 0x9; for example 0x05, 0x00
            // reads as 5. That same indication also starts the stored-record reads when
            // DataReceivedHandler is set.
            return BitConverter.ToUInt16(data.OtherInfo, 0);
        }


        public async Task StartPolling()
        {
            // StartPolling is not a waiting command, so it succeeds as soon as the write succeeds.
            // Tags are reported later through Charactristic_ValueChanged.
            var data = await SendDirectCommand(REQ_START_POLLING);

            if (data.Status != ResponseData.STATUS_SUCCEEDED)
            {
                data.ThrowException();
            }
        }

        public async Task StopPolling()
        {
            var data = await SendDirectCommand(REQ_STOP_POLLING);

            if (data.Status != ResponseData.STATUS_SUCCEEDED)
            {
                data.ThrowException();
            }
        }

        /// <summary>
        /// Convenience overload that sends a request with no parameters: the request alone is
        /// zero-padded to 20 bytes.
        /// </summary>
        public async Task<ResponseData> SendDirectCommand(byte[] command)
        {
            return await SendDirectCommand(command, new byte[0]);
        }

        /// <summary>
        /// 直接コマンドを送信する
        /// </summary>
        public async Task<ResponseData> SendDirectCommand(byte[] command, byte[] param)
        {
            if (!IsOpened())
            {
                throw new RFIDScannerException(RFIDScannerException.ErrorCode.Closed,
                    "小型RFIDリーダと接続されていません");
            }
            // mRespData is cleared before the write so the wait below only ends on a reply that
            // comes after it. command must hold at least two bytes, since index 1 is read as the
            // command code.
            mRespData = null;
            mLatestCommand = command[1];

            var writer = new DataWriter();
            try
            {

                writer.ByteOrder = ByteOrder.BigEndian;
                writer.WriteBytes(command);
                writer.WriteBytes(param);

                // 余白を0x00で埋める
                int len = 20 - (command.Length + param.Length);
                // Example: SET_TIME sends 2 + 4 = 6 bytes, so 14 zeros follow. If the request and
                // parameters together exceed 20 bytes, the count is negative, no padding is added
                // and the longer buffer is written as is.
                for (int i = 0; i < len; i++)
                {
                    writer.WriteByte(0x00);
                }


                // コマンド送信用特性に書き込み
                 var state = await mGattCommandCode.WriteValueAsync(writer.DetachBuffer());

                // Only GattCommunicationStatus.Success proceeds to the reply handling below.
                // Unreachable maps to the timeout status and every other status maps to the
                // unexpected-error status.
                if (state == GattCommunicationStatus.Success)
                {
                    // 読みだすコマンド
                    if (mLatestCommand == CMD_GET_INFORMATION || mLatestCommand == CMD_GET_RECORDS_COUNT)
                    {
                        // Charactristic_ValueChanged sets mRespData from another thread. The loop
                        // checks every 50 ms for up to 10000 ms, which is 200 checks; on timeout
                        // it stores a timeout reply itself, and that non-null value ends the loop.
                        mRespData = await Task.Run(() =>
                        {
                            try
                            {
                                // 値が入るまで待つ (タイムアウト付き)
                                var timeOut = 10000;
                                while (mRespData == null)
                                {
                                    Thread.Sleep(50);
                                    timeOut -= 50;
                                    if (timeOut <= 0)
                                        mRespData = new ResponseData(ResponseData.STATUS_ERR_TIMEOUT, null);
                                }
                            }
                            catch
                            {
                                mRespData = new ResponseData(ResponseData.STATUS_ERR_UNEXPECTED, null);
                            }
                            return mRespData;
                        });
                    }
                    else
                    {
                        // Commands other than the two read commands count as successful once the
                        // write succeeds.
                        mRespData = new ResponseData(ResponseData.STATUS_SUCCEEDED, null);
                    }
                }
                else if (state == GattCommunicationStatus.Unreachable)
                {
                    mRespData = new ResponseData(ResponseData.STATUS_ERR_TIMEOUT, null);
                }
                else
                {
                    mRespData = new ResponseData(ResponseData.STATUS_ERR_UNEXPECTED, null);
                }
            }
            finally
            {
                // ちゃんとすべて破棄する
                writer.Dispose();
            }
            writer = null;

            return mRespData;
        }



        /// <summary>
        /// タグ情報変化時のコールバック
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private async void Charactristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Runs as async void, so every exception is caught below and stored as an
            // unexpected-error reply; this also ends a pending wait in SendDirectCommand.
            try
            {

                byte[] resp;
                using (var reader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    resp = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(resp);
                }
                // The low nibble of byte 0 selects the indication type, and the low nibble of byte
                // 1 counts 2-byte words of payload starting at offset 2. Example: resp[1] = 0x03
                // means 6 payload bytes.
                int command = resp[0] & 0x0F;
                var param = resp[1] & 0x0F;
                switch (command)
                {
                    // タグ情報通知
                    case 0x0:
                        if (DataReceivedHandler != null)
                        {
                            // The payload in this indication is the first chunk of the tag record,
                            // so ReadTagInformation reads only the remaining chunks.
                            var firstPart = new byte[param * 2];
                            Array.Copy(resp, 2, firstPart, 0, firstPart.Length);

                            var tagInfo = await ReadTagInformation(firstPart);
                            // Tags reported by this indication carry a signal value of 0.
                            var tag = TagInformation.ValueOf(tagInfo, 0);

                            // コールバック呼び出し
                            Thread bleThread = new Thread(() =>
                            {
                                DataReceivedHandler?.Invoke(this, tag);
                            });
                            bleThread.Start();

                        }

                        break;
                    // コマンド実行時応答
                    case 0x1:
                        break;
                    // タグ読み取り途中確認応答
                    case 0x2:
                        // コールバック設定されてない
                        if (DataReceivedHandler == null)
                        {
                            break;
                        }

                        // Byte 2 holds two 4-bit strengths. Example: 0x85 gives 8 and 5, so
                        // strength 8 and diff 3, and 16.8 + 10·log10(1 + 10^−0.3) − 79.5 ≈ 16.8 +
                        // 1.76 − 79.5 = −60.94. The (int) cast below truncates this to −60.
                        var bsStrength_ack = (resp[2] & 0xF0) >> 4;
                        var cmStrength_ack = (resp[2] & 0x0F);
                        var strength_ack = Math.Max(bsStrength_ack, cmStrength_ack);

                        var diff_ack = Math.Abs(bsStrength_ack - cmStrength_ack);
                        var rssi_ack = 2.1 * strength_ack + 10 * Math.Log10(1 + Math.Pow(10, -1.0 * diff_ack / 10)) - 79.5;

                        // Passing null makes ReadTagInformation fetch the first chunk from the
                        // tag-info characteristic itself.
                        var tagInfoAck = await ReadTagInformation(null);
                        var tagAck = TagInformation.ValueOf(tagInfoAck, (int)rssi_ack);

                        // コールバック呼び出し
                        Thread bleThreadAck = new Thread(() =>
                        {
                            DataReceivedHandler?.Invoke(this, tagAck);
                        });
                        bleThreadAck.Start();

                        break;
                    case 0x3:
                        // 小型RFIDリーダのステータスコード 正常
                        break;
                    case 0x4:
                        // 小型RFIDリーダのステータスコード RTCクロック非搭載
                        break;
                    case 0x5:
                        // 小型RFIDリーダのステータスコード RTCクロック未設定
                        break;
                    case 0x6:
                        // 小型RFIDリーダのステータスコード バッテリーエラー
                        break;
                    case 0x8:
                        // スキャナ電源有り

                        // ステータスコードを入れる
                        if (ConnectStatusReceivedHandler != null) {
                            new Thread(new ThreadStart(()=>{
                                ConnectStatusReceivedHandler(this, true);
                            })).Start();
                        }

                        // Disconnect tracking starts only when this indication arrives; until then
                        // ConnectionStatusChanged does not fire for this reader.
                        this.mBluetoothDevice.ConnectionStatusChanged += ConnectionStatusChanged;

                        break;
                    // 直接コマンド実行応答 (アドバタイズ)
                    case 0x7:
                        // 装置情報/小型RFIDリーダの装置毎の情報(装置シリal, バージョン番号, Rev番号, 保留中履歴数)
                        var info = new byte[param * 2];
                        // Example: param 4 copies 8 bytes. Setting mRespData here is what ends the
                        // wait in SendDirectCommand for CMD_GET_INFORMATION.
                        Array.Copy(resp, 2, info, 0, info.Length);
                        mRespData = new ResponseData(ResponseData.STATUS_SUCCEEDED, info);
                        break;

                    // 直接コマンド応答(個別)
                    case 0x9:
                        // 保留中履歴数 -> タグ情報送信
                        mRespData = new ResponseData(ResponseData.STATUS_SUCCEEDED, new byte[] { resp[2], resp[3] });

                        // 未送信タグ情報開始
                        if(DataReceivedHandler != null){
                            // A second count reply that arrives while records are still being read
                            // sets mRespData but starts no new read.
                            if(mLoadingStockTagRecords){
                                break;
                            }

                            mLoadingStockTagRecords = true;

                            // Two bytes converted by BitConverter; for example 0x02, 0x00 makes
                            // two record reads below.
                            int count = BitConverter.ToUInt16(mRespData.OtherInfo, 0);
                            try {
                                // The records are read one after another on the thread pool. Each
                                // tag is passed to DataReceivedHandler directly on that thread,
                                // without a thread of its own, and with a signal value of 0.
                                await Task.Run(async () => {
                                    for(int i = 0; i < count; i++){
                                        var tagInfo = await ReadTagInformation(null);
                                        var tag = TagInformation.ValueOf(tagInfo, 0);

                                        DataReceivedHandler(this, tag);

                                    }
                                });
                            } finally {
                                // Resetting in finally lets a later count reply start reading
                                // again even after a failed read.
                                mLoadingStockTagRecords = false;
                            }

                        }

                        break;
                    default:
                        break;
                }
                resp = null;

            }
            catch
            {
                // Any failure, including a short indication or a tag read that throws, reaches
                // this point.
                mRespData = new ResponseData(ResponseData.STATUS_ERR_UNEXPECTED, null);
            }
        }


        /// <summary>
        /// タグ情報の取得
        /// </summary>
        /// <returns></returns>
        private async Task<byte[]> ReadTagInformation(byte[] firstPart)
        {
            // The top five bits of the first data byte give the record's size in 16-bit words.
            // Example: 0x30 >> 3 = 6 words, so dataLength is 96 and the loop below collects at
            // least 96 / 8 + 2 = 14 bytes.
            UInt32 dataLength = 0;
            List<byte> byteList = new List<byte>();

            if(firstPart == null){
                var result = await mGattTagInfo.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result.Status == GattCommunicationStatus.Success)
                {
                    using (var reader = DataReader.FromBuffer(result.Value))
                    {
                        var resp = new byte[reader.UnconsumedBufferLength];
                        reader.ReadBytes(resp);


                        // 長さ = ヘッダ分(+2) + データ部分の長さ * 2 バイト長
                        int rLen = (((resp[1] & 0x0f) * 2) + 2);

                        // resp[2] is the first data byte, so it is also byteList[0], the same byte
                        // the firstPart branch reads.
                        dataLength = (uint)((resp[2] >> 3) * 16);
                        for (int i = 2; i < rLen; i++)
                        {
                            byteList.Add(resp[i]);
                        }
                    }
                }
            }else{
                dataLength = (uint)((firstPart[0] >> 3) * 16);
                for(int i = 0; i < firstPart.Length; i++){
                    byteList.Add(firstPart[i]);
                }
            }
            
            // Each uncached read adds (resp[1] & 0x0F) × 2 bytes from offset 2 until the size from
            // the first byte plus 2 is reached.
            while (byteList.Count < (dataLength / 8) + 2)
            {
                // The count before the read is kept so that a failed read, or a chunk that adds no
                // bytes, throws instead of looping forever.
                var readBytes = byteList.Count;
                var result = await mGattTagInfo.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result.Status == GattCommunicationStatus.Success)
                {
                    using (var reader = DataReader.FromBuffer(result.Value))
                    {
                        var resp = new byte[reader.UnconsumedBufferLength];
                        reader.ReadBytes(resp);


                        // 長さ = ヘッダ分(+2) + データ部分の長さ * 2 バイト長
                        int rLen = (((resp[1] & 0x0f) * 2) + 2);

                        for (int i = 2; i < rLen; i++)
                        {
                            byteList.Add(resp[i]);
                        }
                    }
                }
                // 読み出せなかったら止める
                if (byteList.Count == readBytes)
                {
                    throw new RFIDScannerException(RFIDScannerException.ErrorCode.InvalidOperation,
                        "タグ情報の読み出しに失敗しました");
                }
            }

            // The last chunk is appended whole, so the result can be longer than the size taken
            // from the first byte.
            return byteList.ToArray();
        }

    }



}
