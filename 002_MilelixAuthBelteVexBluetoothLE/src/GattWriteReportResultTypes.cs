/*
 * Outcome kinds for a GATT write, held in GattWriteReportResult.ResultType.
 */
namespace Milelix.Auth.BelteVex.BluetoothLE
{
    public enum GattWriteReportResultTypes
    {
        /// <summary>
        /// Zero value, so a ResultType never set reads as Error.
        /// </summary>
        Error = 0x00,

        Success = 0x01,

        Failed = 0x02,

        Timeout = 0x03
    }
}
