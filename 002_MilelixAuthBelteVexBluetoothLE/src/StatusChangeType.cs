namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// 状態変更要求の状態番号。スマートフォン側の番号はここでは分からないため、値は仮の番号
    /// </summary>
    public enum StatusChangeType : byte
    {
        /// <summary>
        /// 画面ロック設定
        /// </summary>
        ScreenLockStatus = 0x01,

        /// <summary>
        /// カメラ状態
        /// </summary>
        CameraStatus = 0x02,
    }
}
