namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// GATT用サービスUUIDの種類
    /// </summary>
    public enum ServiceUUIDType
    {
        /// <summary>
        /// サービス
        /// </summary>
        ServiceUUID = 0,

        /// <summary>
        /// オーバーフローエリア
        /// </summary>
        OverflowArea = 1,
    }
}
