using System;
using Milelix.Auth.BelteVex.BluetoothLE;

namespace Milelix.Auth.BelteVex.BluetoothLE
{

    /// <summary>
    /// 認証ステータス応答受信イベントDTO
    /// </summary>
    public class AuthStatusResponseReceivedEventArgs
    {

        /// <summary>
        /// 自動ログイン許可フラグ
        /// </summary>
        public bool AllowAutoLogin { get; internal set; }

        /// <summary>
        /// ユーザ一意識別子
        /// </summary>
        public Guid UserUuid { get; internal set; } = Guid.Empty;
    }
}
