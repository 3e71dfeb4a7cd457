namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// アドバタイズパケットの情報として使用する、AD Typeフィールドの値
    /// </summary>
    public enum BLEAdvertisementType
    {

        /// <summary>
        /// コネクタブル・アンディレクテッド
        /// </summary>
        ConnectableUndirected = 0x00,

        /// <summary>
        /// コネクタブル・ダイレクテッド
        /// </summary>
        ConnectableDirected   = 0x01,

        /// <summary>
        /// スキャナブル・アンディレクテッド
        /// </summary>
        ScannableUndirected   = 0x02,

        /// <summary>
        /// ノン・コネクタブル・アンディレクテッド
        /// </summary>
        NonConnectableUndirected = 0x03,

        /// <summary>
        /// スキャンレスポンス
        /// </summary>
        ScanResponse = 0x04

    }
}
