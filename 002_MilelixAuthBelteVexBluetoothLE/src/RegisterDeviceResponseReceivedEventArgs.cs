using System;

namespace Milelix.Auth.BelteVex.BluetoothLE
{

    /// <summary>
    /// 端末登録応答受信イベントDTO
    /// </summary>
    public class RegisterDeviceResponseReceivedEventArgs
    {
        /// <summary>
        /// 許可フラグ
        /// </summary>
        public bool PermitFlag { get; internal set; }

        /// <summary>
        /// トークン
        /// </summary>
        public Byte[] Token { get; internal set; }

        /// <summary>
        /// ユーザ一意識別子
        /// </summary>
        public Guid UserUuid { get; internal set; } = Guid.Empty;

        /// <summary>
        /// タイムスタンプ
        /// </summary>
        public DateTimeOffset Timestamp { get; internal set; } = DateTimeOffset.MinValue;
    
    }
}
