/*
 * Reads and writes two JSON files at fixed paths under C:\BelteVex with Newtonsoft.Json, and loads
 * license files from a given path. Failures are turned into return values: loads give null when a
 * file is missing or unreadable, saves and deletes give false after logging, and timestamps fall
 * back to MinValue.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Milelix.Auth.BelteVex.Common.DzSetting
{
    /// <summary>
    /// C:\BelteVex\ の設定ファイル (JSON) の読み書き
    /// </summary>
    public static class DzSetting
    {
        private const string BeltevexSettingPath = @"C:\BelteVex\BelteVexSetting.json";
        private const string RegisteredDevicePath = @"C:\BelteVex\RegisteredDevice.json";

        public static BeltevexSettingData LoadBeltevexSetting() => Load<BeltevexSettingData>(BeltevexSettingPath);

        public static bool SaveBeltevexSetting(BeltevexSettingData data) => Save(BeltevexSettingPath, data);

        public static bool IsExistBeltevexSetting() => File.Exists(BeltevexSettingPath);

        public static DateTimeOffset BelteVexSettingTimestamp() => Timestamp(BeltevexSettingPath);

        /// <summary>
        /// 設定ファイルを削除する。次に起動したメインプログラムが既定値で作り直す
        /// </summary>
        public static bool ResetBeltevexSetting() => Delete(BeltevexSettingPath);

        public static RegisteredDeviceData LoadRegisteredDevice() => Load<RegisteredDeviceData>(RegisteredDevicePath);

        public static bool SaveRegisteredDevice(RegisteredDeviceData data) => Save(RegisteredDevicePath, data);

        public static bool DeleteRegisteredDevice() => Delete(RegisteredDevicePath);

        public static DateTimeOffset RegisteredDeviceTimestamp() => Timestamp(RegisteredDevicePath);

        public static LicenseData LoadLicense(string path) => Load<LicenseData>(path);

        /// <summary>
        /// ファイルが無いか読めない場合は null
        /// </summary>
        private static T Load<T>(string path) where T : class
        {
            // A missing file is an expected case and is not logged, unlike a file that exists but
            // cannot be read or parsed.
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                // A file holding only the JSON literal null also yields null.
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Logger.Logger.Warning($"ファイルの読み込みに失敗しました ({path}) {e.Message}");
                return null;
            }
        }

        private static bool Save(string path, object data)
        {
            try
            {
                // The folder is created first, so the first save works on a machine where it does
                // not exist yet.
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                // WriteAllText replaces the whole file, and a null data object is written as JSON
                // null.
                File.WriteAllText(path, JsonConvert.SerializeObject(data, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                Logger.Logger.Error($"ファイルの保存に失敗しました ({path}) {e}");
                return false;
            }
        }

        private static bool Delete(string path)
        {
            try
            {
                // File.Delete does not throw for a missing file in an existing folder, so deleting
                // twice still returns true.
                File.Delete(path);
                return true;
            }
            catch (Exception e)
            {
                Logger.Logger.Error($"ファイルの削除に失敗しました ({path}) {e}");
                return false;
            }
        }

        /// <summary>
        /// ファイルの最終更新日時。ファイルが無ければ DateTimeOffset.MinValue
        /// </summary>
        private static DateTimeOffset Timestamp(string path)
            => File.Exists(path) ? new DateTimeOffset(File.GetLastWriteTime(path)) : DateTimeOffset.MinValue;
    }
}
