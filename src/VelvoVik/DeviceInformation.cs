/*
 * Decodes a device's status bytes into a DeviceInformation. ValueOf parses a full status block and
 * FromAdvertise parses an advertisement payload; both read the ID from bytes 0 to 3, the flag
 * bytes 4 to 6 and the EPC length from byte 8. Only ValueOf also derives the battery percentage
 * from byte 7 and the timestamp from bytes 10 to 13. Properties have private setters, so only
 * these factories fill them, and ToString renders every property as name=value pairs.
 */
using System;
using System.Linq;
using System.Text;

namespace GARSAVIA.ZENLETOR.handy
{
    public class DeviceInformation
    {
        #region 定数
        /// <summary>
        /// Raw byte 7 readings that map to 0% and 100%; the 57-step span between them scales a
        /// reading to a percentage in ValueOf.
        /// </summary>
        private const int BATT_LOWER_VALUE = 153;
        private const int BATT_UPPER_VALUE = 210;
        private const int BATT_DYNAMIC_RANGE = BATT_UPPER_VALUE - BATT_LOWER_VALUE;
        #endregion

        #region override
        public override string ToString()
        {
            StringBuilder stb = new StringBuilder();
            stb.Append("Timestamp=" + this.Timestamp.ToString());
            stb.Append(", DeviceId=" + this.DeviceId);
            stb.Append(", HasTagRecords=" + this.HasTagRecords);
            stb.Append(", IsBatteryCharging=" + this.IsBatteryCharging);
            stb.Append(", IsCableConnected=" + this.IsCableConnected);
            stb.Append(", IsBatteryWarning=" + this.IsBatteryWarning);
            stb.Append(", IsUSBControlEnabled=" + this.IsUSBControlEnabled);
            stb.Append(", IsBLEControlEnabled=" + this.IsBLEControlEnabled);
            stb.Append(", IsVibratorEnabled=" + this.IsVibratorEnabled);
            stb.Append(", IsBuzzerEnabled=" + this.IsBuzzerEnabled);
            stb.Append(", IsLEDEnabled=" + this.IsLEDEnabled);
            stb.Append(", IsRFKeyEnabled=" + this.IsRFKeyEnabled);
            stb.Append(", IsPowerKeyEnabled=" + this.IsPowerKeyEnabled);
            stb.Append(", PollingPolicy=" + this.PollingPolicy);
            stb.Append(", IsRssiMonitorEnabled=" + this.IsRssiMonitorEnabled);
            stb.Append(", IsWorkingOnTime=" + this.IsWorkingOnTime);
            stb.Append(", EPCLength=" + this.EPCLength);
            stb.Append(", BatteryRemaining=" + this.BatteryRemaining);
            return stb.ToString();
        }
        #endregion

        #region プロパティ
        public DateTimeOffset Timestamp { get; private set; }

        public string DeviceId { get; private set; }

        //記憶済みバイナリ
        public bool HasTagRecords { get; private set; }

        //充電中
        public bool IsBatteryCharging { get; private set; }

        //充電用ケーブル接続中
        public bool IsCableConnected { get; private set; }

        //電池の電圧が低下している
        public bool IsBatteryWarning { get; private set; }

        //USBインターフェースによる送受信の可否
        public bool IsUSBControlEnabled { get; private set; }

        //Bluetoothインタフェースの可動成否
        public bool IsBLEControlEnabled { get; private set; }

        //タグ読み取り成功時の動作
        public bool IsVibratorEnabled { get; private set; }

        //タグ読み取り成功時の動作
        public bool IsBuzzerEnabled { get; private set; }

        //タグ読み取り成功時の動作
        public bool IsLEDEnabled { get; private set; }


        //本体上部のRF KEYの有効無効
        public bool IsRFKeyEnabled { get; private set; }

        //本体上部のPOWER KEYの有効無効
        public bool IsPowerKeyEnabled { get; private set; }

        //読取方法
        public ReadPolicy PollingPolicy { get; private set; }

        //読取パワー状態システム稼働中
        public bool IsWorkingOnTime { get; private set; }

        //RF KEY，POWER KEY押下中RSSI出力可否
        public bool IsRssiMonitorEnabled { get; private set; }

        public uint EPCLength { get; private set; }

        //バッテリー残量(%)
        public int BatteryRemaining { get; private set; }
        #endregion

        #region 静的メソッド
        /// <summary>
        /// Needs at least 14 bytes, since it reads up to index 13; a shorter array throws
        /// IndexOutOfRangeException before any result is returned.
        /// </summary>
        public static DeviceInformation ValueOf(byte[] bytes)
        {
            DeviceInformation result = new DeviceInformation();

            //IDは16進数表記の文字列に変換するため，ここでは「-」は入れない
            result.DeviceId = BitConverter.ToString(new byte[] { bytes[0], bytes[1], bytes[2], bytes[3] }).Replace("-", string.Empty);

            // Byte 4 holds system flags; bits 0x02 and 0x04 are active-low, so a cleared bit means
            // charging or cable connected. For example, 0x81 reports stored records, charging,
            // cable connected and low battery.
            int v = bytes[4];
            result.HasTagRecords = ((v & 0x01) == 0x01);

            //システム
            result.IsBatteryCharging = ((v & 0x02) == 0);
            result.IsCableConnected = ((v & 0x04) == 0);
            result.IsBatteryWarning = ((v & 0x80) == 0x80);

            // Byte 5 holds interface, success-feedback and key flags, each active-high; for
            // example, 0x23 enables USB, BLE and LED only.
            v = bytes[5];
            //インタフェース設定
            result.IsUSBControlEnabled = ((v & 0x01) == 0x01);
            result.IsBLEControlEnabled = ((v & 0x02) == 0x02);

            //タグ成功動作
            result.IsVibratorEnabled = ((v & 0x04) == 0x04);
            result.IsBuzzerEnabled = ((v & 0x08) == 0x08);
            result.IsLEDEnabled = ((v & 0x20) == 0x20);

            //キー制限
            result.IsRFKeyEnabled = ((v & 0x40) == 0x40);
            result.IsPowerKeyEnabled = ((v & 0x80) == 0x80);

            v = bytes[6];
            // The low nibble selects the read policy; values 0x04 to 0x0F match no case and leave
            // PollingPolicy at the enum's default value.
            switch (v & 0x0f)
            {
                case 0x00:
                    result.PollingPolicy = ReadPolicy.Continuous;
                    break;
                case 0x01:
                    result.PollingPolicy = ReadPolicy.Once;
                    break;
                case 0x02:
                    result.PollingPolicy = ReadPolicy.Depulication;
                    break;
                case 0x03:
                    result.PollingPolicy = ReadPolicy.Toggle;
                    break;
            }

            // The high bits of the same byte 6 carry the working-on-time and RSSI monitor flags,
            // independent of the nibble above.
            result.IsWorkingOnTime = ((v & 0x40) == 0x40);
            result.IsRssiMonitorEnabled = ((v & 0x80) == 0x80);


            // Integer division truncates toward zero: byte 181 gives 28 * 100 / 57 = 49, while
            // byte 140 gives -22 and byte 230 gives 135, which the checks below clamp to 0 and
            // 100.
            int batt = (bytes[7] - BATT_LOWER_VALUE) * 100 / BATT_DYNAMIC_RANGE;
            if (batt < 0)
            {
                batt = 0;
            }
            else if (100 < batt)
            {
                batt = 100;
            }
            result.BatteryRemaining = batt;

            // Byte 8 is copied as-is, so EPCLength ranges from 0 to 255.
            result.EPCLength = bytes[8];

            // Bytes 10 to 13 form a little-endian count of seconds since the Unix epoch; for
            // example, 0x10, 0x0E, 0x00, 0x00 gives 16 + 14 * 256 = 3600.
            long unix = 0;
            unix += bytes[10];
            unix += bytes[11] * 0x0100;
            unix += bytes[12] * 0x010000;
            // The long literal makes this multiply 64-bit; as int, a top byte of 0x80 or more
            // would overflow to a negative value.
            unix += bytes[13] * 0x01000000L;
            // The epoch is converted to local time before wrapping, so the DateTimeOffset carries
            // the local offset while naming the same instant; the seconds are added afterwards.
            var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            result.Timestamp = new DateTimeOffset(unixEpoch.ToLocalTime());
            result.Timestamp = result.Timestamp.AddSeconds(unix);

            return result;
        }

        /// <summary>
        /// Reads only indexes 0 to 8, so it needs at least 9 bytes; BatteryRemaining stays 0 and
        /// Timestamp stays default(DateTimeOffset) because neither is decoded here.
        /// </summary>
        public static DeviceInformation FromAdvertise(byte[] advertiseData)
        {
            DeviceInformation result = new DeviceInformation();

            //IDは16進数表記の文字列に変換するため，ここでは「-」は入れない
            result.DeviceId = BitConverter.ToString(new byte[] { advertiseData[0], advertiseData[1], advertiseData[2], advertiseData[3] }).Replace("-", string.Empty);

            int v = advertiseData[4];
            result.HasTagRecords = ((v & 0x01) == 0x01);

            //システム
            result.IsBatteryCharging = ((v & 0x02) == 0);
            result.IsCableConnected = ((v & 0x04) == 0);
            result.IsBatteryWarning = ((v & 0x80) == 0x80);

            v = advertiseData[5];
            //インタフェース設定
            result.IsUSBControlEnabled = ((v & 0x01) == 0x01);
            result.IsBLEControlEnabled = ((v & 0x02) == 0x02);

            //タグ成功動作
            result.IsVibratorEnabled = ((v & 0x04) == 0x04);
            result.IsBuzzerEnabled = ((v & 0x08) == 0x08);
            result.IsLEDEnabled = ((v & 0x20) == 0x20);

            //キー制限
            result.IsRFKeyEnabled = ((v & 0x40) == 0x40);
            result.IsPowerKeyEnabled = ((v & 0x80) == 0x80);

            v = advertiseData[6];
            switch (v & 0x0f)
            {
                case 0x00:
                    result.PollingPolicy = ReadPolicy.Continuous;
                    break;
                case 0x01:
                    result.PollingPolicy = ReadPolicy.Once;
                    break;
                case 0x02:
                    result.PollingPolicy = ReadPolicy.Depulication;
                    break;
                case 0x03:
                    result.PollingPolicy = ReadPolicy.Toggle;
                    break;
            }

            result.IsWorkingOnTime = ((v & 0x40) == 0x40);
            result.IsRssiMonitorEnabled = ((v & 0x80) == 0x80);


            result.EPCLength = advertiseData[8];
            return result;
        }
        #endregion
    }
}
