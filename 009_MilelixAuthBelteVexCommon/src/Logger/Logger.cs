/*
 * Sends each log message to every registered LoggerBase, giving all targets one local timestamp
 * taken before the lock. The static list is guarded by locking on itself, so registration and
 * writing are serialized and a slow target delays every caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Milelix.Auth.BelteVex.Common.Logger
{
    /// <summary>
    /// 登録したすべての出力先にログを出力する（スレッドセーフ）
    /// </summary>
    public static class Logger
    {
        private static readonly List<LoggerBase> loggers = new List<LoggerBase>();

        /// <summary>
        /// 実行中のアプリケーションの名前とバージョン
        /// </summary>
        public static string VersionInformationString
        {
            get
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code,
                // so the executing assembly is the fallback.
                var name = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName();
                return $"{name.Name} Version {name.Version}";
            }
        }

        public static void AddLogger(LoggerBase logger)
        {
            lock (loggers)
            {
                loggers.Add(logger);
            }
        }

        public static void Info(string message) => Write(ErrorLevel.Information, message);

        public static void Warning(string message) => Write(ErrorLevel.Warning, message);

        public static void Error(string message) => Write(ErrorLevel.Error, message);

        public static void Fatal(string message) => Write(ErrorLevel.Fatal, message);

        private static void Write(ErrorLevel level, string message)
        {
            var time = DateTime.Now;
            lock (loggers)
            {
                // Targets are written in registration order. An exception from one skips the rest,
                // since nothing here catches it.
                foreach (var logger in loggers)
                {
                    logger.Write(time, level, message);
                }
            }
        }
    }
}
