using Newtonsoft.Json;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// 画面ロックステータス更新要求イベントDTO
    /// </summary>
    public class ScreenLockStatusChangeRequestReceivedEventArgs
    {
        /// <summary>
        /// 認証無効ロック猶予時間（秒単位）
        /// </summary>
        [JsonProperty("auth_invalid_lock_grace_time")]
        public int AuthInvalidLockGraceTime { get; set; }

        /// <summary>
        /// UserUUID無効ロック猶予時間（秒単位）
        /// </summary>
        [JsonProperty("useruuid_invalid_lock_grace_time")]
        public int UserUuidInvalidLockGraceTime { get; set; }

        /// <summary>
        /// 離席ロック猶予時間（秒単位）
        /// </summary>
        [JsonProperty("away_from_keyboard_lock_grace_time")]
        public int AwayFromKeyboardLockGraceTime { get; set; }
    }
}
