/*
 * Wraps a device reply as a status byte plus the remaining bytes; ThrowException turns the timeout
 * and unexpected-error codes into exceptions.
 */
using System;

namespace GARSAVIA.ZENLETOR.handy
{
    public class ResponseData
    {
        public const byte STATUS_SUCCEEDED = 0x00;
        public const byte STATUS_ERR_UNEXPECTED = 0xf7;
        public const byte STATUS_ERR_TIMEOUT = 0xef;

        public byte Status { get; }
        public byte[] OtherInfo { get; }

        public ResponseData(byte pStatus, byte[] pOtherInfo)
        {
            this.Status = pStatus;
            this.OtherInfo = pOtherInfo;
        }

        /// <summary>
        /// Returns normally for STATUS_SUCCEEDED and for any unlisted status such as 0x01; only
        /// 0xef throws TimeoutException and only 0xf7 throws a plain Exception.
        /// </summary>
        public void ThrowException()
        {
            switch (this.Status)
            {
                case ResponseData.STATUS_ERR_TIMEOUT:
                    throw new TimeoutException("要求されたコマンドの発行がタイムアウトしました");
                case ResponseData.STATUS_ERR_UNEXPECTED:
                    throw new Exception("想定外のエラーが発生しました");
                case ResponseData.STATUS_SUCCEEDED:
                default:
                    break;
            }
        }
    }
}
