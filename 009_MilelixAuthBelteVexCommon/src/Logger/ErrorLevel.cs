/*
 * Defines log severities as integers from 0 to 5, where a higher value means a more serious entry.
 */
namespace Milelix.Auth.BelteVex.Common.Logger
{
    /// <summary>
    /// ログの出力レベル（後ろほど重大）
    /// </summary>
    public enum ErrorLevel
    {
        /// <summary>
        /// 最も低いレベル。出力レベルに設定すると全てのログを出力する
        /// </summary>
        SendControllerLog = 0,

        Debug = 1,

        Information = 2,

        Warning = 3,

        Error = 4,

        Fatal = 5,
    }
}
