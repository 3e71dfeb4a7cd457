namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// Session kinds for GATT connections; values 0 to 2 are explicit, so keep them stable if they
    /// are stored or sent.
    /// </summary>
    public enum GattSessionType
    {
        /// <summary>
        /// Windows自動サインイン
        /// </summary>
        AutoWindowsSignIn = 0,

        /// <summary>
        /// 機器登録型
        /// </summary>
        DeviceRegistration = 1,

        /// <summary>
        /// スマートフォン監視
        /// </summary>
        WatchingSmartphone = 2,
        
    }
}
