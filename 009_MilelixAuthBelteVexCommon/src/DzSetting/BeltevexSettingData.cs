namespace Milelix.Auth.BelteVex.Common.DzSetting
{
    /// <summary>
    /// 設定ファイルの内容。未設定の項目は null
    /// </summary>
    public class BeltevexSettingData
    {
        /// <summary>
        /// スマートフォンからの応答が無いときに画面をロックするまでの既定の時間（秒）
        /// </summary>
        public const double DefaultLockTimeSpan = 30;

        /// <summary>
        /// 画面をロックするまでの既定の認証失敗回数
        /// </summary>
        public const int DefaultLockNoAuthCount = 3;

        /// <summary>
        /// スマートフォンからの応答が無いときに画面をロックするまでの時間（秒）
        /// </summary>
        public double? LockTimeSpan { get; set; }

        /// <summary>
        /// 画面をロックするまでの認証失敗回数
        /// </summary>
        public int? LockNoAuthCount { get; set; }

        /// <summary>
        /// 不在と判定して画面をロックするまでの時間（秒）
        /// </summary>
        public double? LeaveTimeThreshold { get; set; }

        /// <summary>
        /// 使用するカメラデバイス名
        /// </summary>
        public string CameraDeviceName { get; set; }
    }
}
