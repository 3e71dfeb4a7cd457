using System;

namespace Milelix.Auth.BelteVex.Common.Logger
{
    /// <summary>
    /// Logger.AddLogger に渡すログ出力先の基底クラス
    /// </summary>
    public abstract class LoggerBase
    {
        /// <summary>
        /// このレベル以上のログを出力する
        /// </summary>
        public ErrorLevel OutputLevel { get; set; }

        /// <summary>
        /// 1エントリを1行（時刻、レベル、メッセージ）で出力する
        /// </summary>
        internal void Write(DateTime time, ErrorLevel level, string message)
        {
            if (level >= OutputLevel)
            {
                WriteLine(time, $"{time:yyyy/MM/dd HH:mm:ss.fff} [{level}] {message}");
            }
        }

        protected abstract void WriteLine(DateTime time, string line);
    }
}
