/*
 * Writes each log line to standard output, ignoring the entry's time.
 */
using System;

namespace Milelix.Auth.BelteVex.Common.Logger
{
    /// <summary>
    /// 標準出力へのログ出力
    /// </summary>
    public class DebugLogger : LoggerBase
    {
        protected override void WriteLine(DateTime time, string line) => Console.WriteLine(line);
    }
}
