/*
 * Byte codes that identify notification and response events; their values do not overlap the
 * control request codes, which start at 0x81.
 */
namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// 通知・応答のイベント番号。スマートフォン側の番号はここでは分からないため、値は
    /// ControlEventType と重ならない仮の番号
    /// </summary>
    public enum ReportEventType : byte
    {
        AckNack = 0x01,

        RegisterDeviceResponse = 0x02,

        StatusChangeRequest = 0x03,

        AuthStatusResponse = 0x04,

        AuthStatusRequest = 0x05,

        StatusChangeResponse = 0x06,

        RegisterDeviceCompletion = 0x07,

        WindowsLoginSuccess = 0x08,
    }
}
