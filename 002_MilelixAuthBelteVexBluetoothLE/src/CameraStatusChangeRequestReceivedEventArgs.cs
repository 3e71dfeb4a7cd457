using Newtonsoft.Json;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// カメラステータス更新要求イベントDTO
    /// </summary>
    public class CameraStatusChangeRequestReceivedEventArgs
    {
        /// <summary>
        /// 停止フラグ
        /// </summary>
        [JsonProperty("paused")]
        public bool Paused { get; set; }
    }
}
