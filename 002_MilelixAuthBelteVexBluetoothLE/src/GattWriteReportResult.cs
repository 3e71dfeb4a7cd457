using System;

namespace Milelix.Auth.BelteVex.BluetoothLE
{

    /// <summary>
    /// GATT書き込みの結果
    /// </summary>
    public class GattWriteReportResult
    {
        /// <summary>
        /// GATT応答結果
        /// </summary>
        public GattWriteReportResultTypes ResultType { get; internal set; }

        /// <summary>
        /// エラーコード
        /// </summary>
        public Byte ErrorCode { get; internal set; }

    }
}
