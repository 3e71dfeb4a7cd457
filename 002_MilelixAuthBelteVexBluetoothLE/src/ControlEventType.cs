namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// 制御要求のイベント番号。スマートフォン側の番号はここでは分からないため、値は
    /// ReportEventType と重ならない仮の番号
    /// </summary>
    public enum ControlEventType : byte
    {
        RegisterDeviceRequest = 0x81,
    }
}
