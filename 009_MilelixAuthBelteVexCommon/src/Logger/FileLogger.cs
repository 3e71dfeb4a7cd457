/*
 * Appends log lines to a file whose path may contain a {yyyyMMdd} placeholder, so each entry goes
 * to the file for its own date. When the resolved path differs from the last one used, the folder
 * is created and files matching the pattern with dates older than the rotation span are deleted.
 * Any exception raised while writing or deleting is swallowed.
 */
using System;
using System.Globalization;
using System.IO;

namespace Milelix.Auth.BelteVex.Common.Logger
{
    /// <summary>
    /// ファイルへのログ出力
    /// </summary>
    public class FileLogger : LoggerBase
    {
        private const string DatePattern = "{yyyyMMdd}";

        /// <summary>
        /// 出力先のパス。{yyyyMMdd} はエントリの日付に置き換える
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// この期間より古い日付のログファイルを削除する
        /// </summary>
        public TimeSpan LogRotationSpan { get; set; } = TimeSpan.MaxValue;

        /// <summary>
        /// Holds the last resolved path. It starts as null, so the first write always prepares the
        /// folder and runs deletion.
        /// </summary>
        private string currentPath;

        /// <summary>
        /// エントリの日付のファイルパス
        /// </summary>
        private string GetFilePath(DateTime time) => FilePath.Replace(DatePattern, time.ToString("yyyyMMdd"));

        protected override void WriteLine(DateTime time, string line)
        {
            var path = GetFilePath(time);
            try
            {
                // 日付が変わって出力先が変わったときに、フォルダを用意して古いファイルを削除する
                if (path != currentPath)
                {
                    var directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    currentPath = path;
                    DeleteOldFiles(time);
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception)
            {
                // ログ出力の失敗で呼び出し元を止めない
            }
        }

        private void DeleteOldFiles(DateTime time)
        {
            var fileName = Path.GetFileName(FilePath);
            var index = fileName.IndexOf(DatePattern, StringComparison.Ordinal);
            // Deletion needs the placeholder in the file name to locate each file's date. The
            // default MaxValue span turns deletion off, which also avoids the overflow that
            // time.Date minus MaxValue would raise.
            if (index < 0 || LogRotationSpan == TimeSpan.MaxValue)
            {
                return;
            }
            var prefix = fileName.Substring(0, index);
            var suffix = fileName.Substring(index + DatePattern.Length);
            var directory = Path.GetDirectoryName(FilePath);
            foreach (var file in Directory.GetFiles(string.IsNullOrEmpty(directory) ? "." : directory))
            {
                var name = Path.GetFileName(file);
                // A file matches only if its length, prefix and suffix fit the pattern and its 8
                // middle characters parse as a date. With a 7-day span, it is deleted only when
                // that date is more than 7 days before the entry's date.
                if (name.Length == prefix.Length + 8 + suffix.Length && name.StartsWith(prefix) && name.EndsWith(suffix) &&
                    DateTime.TryParseExact(name.Substring(prefix.Length, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) &&
                    date < time.Date - LogRotationSpan)
                {
                    File.Delete(file);
                }
            }
        }
    }
}
