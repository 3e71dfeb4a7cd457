/*
 * Reports the default Bluetooth adapter's Plug and Play identity, keeps a process-wide cache of
 * BluetoothLEDevice objects keyed by Bluetooth address, and pairs devices with PIN confirmation.
 * GetBLEDevice is the only way into the cache. Each call first disposes and evicts entries
 * untouched for 10 seconds, then returns a cached device or creates and stores a new one.
 * UpdateBLEDevice and PairAsync both go through GetBLEDevice, and Clear disposes everything. WinRT
 * async calls are waited on synchronously through Task.Run(...).Result, so these methods block
 * their caller.
 */
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Milelix.Auth.BelteVex.Common.Logger;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    public static class BLEDeviceUtil
    {
        #region パブリックメソッド

        /// <summary>
        /// Bluetooth アダプターの情報を取得する
        /// </summary>
        public static string GetBluetoothAdapterInformationString()
        {
            try
            {
                // Task.Run keeps the WinRT await off the caller's context, and .Result blocks
                // until it finishes; a failure arrives as an AggregateException handled by the
                // catch below.
                var bluetoothAdapter = Task.Run( async() => await BluetoothAdapter.GetDefaultAsync()).Result;
                if (string.IsNullOrWhiteSpace(bluetoothAdapter.DeviceId))
                {
                    Logger.Warning("BluetoothAdapter の取得に失敗");
                    return "";
                }
                // Matches the part of the adapter DeviceId that holds a vendor and product ID,
                // from the text before one '#' to the text after the next, stopping at any
                // backslash or further '#'. For example, ...\USB#VID_1234&PID_5678#7&abc#{...}
                // yields USB#VID_1234&PID_5678#7&abc, which the replacement below turns into
                // USB\VID_1234&PID_5678\7&abc, the backslash form compared with the WMI DeviceID.
                var regex = new Regex(@"([^#\\]+#(VID_[0-9A-Fa-f]+)&(PID_[0-9A-Fa-f]+)#[^#\\]+)");
                var match = regex.Match(bluetoothAdapter.DeviceId);
        
                if (!match.Success)
                {
                    Logger.Warning("DeviceId のパースに失敗");
                    return "";
                }

                var deviceId = match.Groups[0].Value.Replace("#", @"\");

                var infoName = "";
                var manufacturer = "";
                // Walks every Plug and Play entity through WMI and compares IDs
                // case-insensitively; if none matches, Name and Manufacturer stay empty, and if
                // several match, the last one wins.
                using (var devices = new ManagementClass("Win32_PNPEntity"))

                {
                    devices.Get();
                    devices.Scope.Options.EnablePrivileges = true;

                    using (var entities = devices.GetInstances())

                    {
                        foreach (var o in entities)
                        {
                            using (var entity = o)

                            {
                                // If DeviceID, Name or Manufacturer is null, ToString throws and
                                // the whole lookup ends in the catch with an empty string.
                                var id = entity["DeviceID"].ToString();
                                if (id.ToLower() != deviceId.ToLower())
                                {
                                    continue;
                                }

                                infoName = entity["Name"].ToString();
                                manufacturer = entity["Manufacturer"].ToString();
                            }
                        }
                    }
                }
                return $"DeviceId : {deviceId}, Name : {infoName}, Manufacturer : {manufacturer}";
            }
            catch (Exception exception)
            {
                Logger.Error(exception.ToString());
                return "";
            }
        }

        /// <summary>
        /// キャッシュされた BluetoothLEDevice を返す
        /// </summary>
        public static BluetoothLEDevice GetBLEDevice(UInt64 bluetoothAddress)
        {
            try
            {
                // The lock serializes eviction, lookup and insertion with Clear, so two callers
                // asking for the same address cannot both create and cache a device.
                lock (lockObject)
                {
                    foreach (var o in BluetoothLeDevices)
                    {
                        // An entry last handed out 10 seconds ago or more is disposed and dropped;
                        // one accessed 11 seconds ago is removed here and recreated below.
                        // ConcurrentDictionary allows removal during this enumeration.
                        if (o.Value.AccessTimestamp > DateTimeOffset.Now.AddSeconds(-10))
                        {
                            continue;
                        }
                        o.Value.device.Dispose();
                        BluetoothLeDevices.TryRemove(o.Key, out var _);
                    }
                    if (Exists(bluetoothAddress))
                    {
                        // Each hit refreshes the timestamp, so a device in steady use stays
                        // cached.
                        BluetoothLeDevices[bluetoothAddress].AccessTimestamp = DateTimeOffset.Now;
                        return BluetoothLeDevices[bluetoothAddress].device;
                    }

                    // A null result is not cached, so the next call for this address tries again.
                    var device = Task.Run(async() => await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress)).Result;
                    if (device == null)
                    {
                        Logger.Warning($"[{bluetoothAddress:x12}] device の取得結果が null でした");
                        return null;
                    }

                    Logger.Info($"新しいデバイスを検出しました (" +
                                $@"bluetoothAddress: {bluetoothAddress:x12}, informationName: {device.Name}, "+
                                $"isPaired: {device.DeviceInformation.Pairing.IsPaired}, "+
                                $"protectionLevel: {device.DeviceInformation.Pairing.ProtectionLevel}"+")");
                    BluetoothLeDevices[bluetoothAddress] = new BLEDeviceSet
                    {
                        device = device,
                        AccessTimestamp = DateTimeOffset.Now
                    };
                    return device;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception.ToString());
                return null;
            }
        }

        /// <summary>
        /// BluetoothLEDevice を再生成したものを返す
        /// </summary>
        public static BluetoothLEDevice UpdateBLEDevice(UInt64 bluetoothAddress)
        {
            // Dropping the entry makes GetBLEDevice create a fresh BluetoothLEDevice for this
            // address.
            BluetoothLeDevices.TryRemove(bluetoothAddress, out var _);
            return GetBLEDevice(bluetoothAddress);
        }

        /// <summary>
        /// キャッシュされた情報に存在するかを調べる
        /// </summary>
        public static bool Exists(UInt64 bluetoothAddress)
        {
            // Only reports whether an entry is present at this moment; the next GetBLEDevice may
            // still evict it as stale.
            return BluetoothLeDevices.ContainsKey(bluetoothAddress);
        }

        /// <summary>
        /// キャッシュの消去
        /// </summary>
        public static void Clear()
        {
            // Uses the same lock as GetBLEDevice, so no device is handed out or cached while the
            // entries are being disposed.
            lock (lockObject)
            {
                foreach (var device in BluetoothLeDevices.Values)
                {
                    device.device.Dispose();
                }

                BluetoothLeDevices.Clear();
            }
        }

        /// <summary>
        /// ペアリング要求
        /// </summary>
        public static async Task<bool> PairAsync(
            UInt64 bluetoothAddress,
            PairingRequestCallback callback = null)
        {
            try
            {
                // Goes through the cache, so an uncached or evicted address is opened here. The
                // result is false when the device is unavailable or already paired.
                var device = GetBLEDevice(bluetoothAddress);
                if (device == null || device.DeviceInformation.Pairing.IsPaired)
                {
                    return false;
                }
                // Records whether the PairingRequested handler ran: it is set to true whether or
                // not the PIN was accepted, and canceled if the handler threw.
                var source = new TaskCompletionSource<bool>();
                void Device_PairingRequested(
                    DeviceInformationCustomPairing sender,
                    DevicePairingRequestedEventArgs args)
                {
                    try
                    {
                        // The pairing is accepted only when the callback confirms that the PIN
                        // matches the one shown on the device; without a callback it is refused.
                        if (callback?.Invoke(bluetoothAddress, args.Pin) == true)
                        {
                            args.Accept();
                        }

                        source.TrySetResult(true);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception.ToString());

                        source.TrySetCanceled();
                    }
                }
                device.DeviceInformation.Pairing.Custom.PairingRequested += Device_PairingRequested;
                try
                {
                    // ConfirmPinMatch makes the system raise PairingRequested with a PIN, which
                    // the handler above either accepts or leaves unaccepted.
                    var result = await device.DeviceInformation.Pairing.Custom.PairAsync(
                        DevicePairingKinds.ConfirmPinMatch);

                    // On Failed, the source is completed here unless the PairingRequested handler
                    // already did, so this await also returns when no PIN request ever came.
                    if (result.Status == DevicePairingResultStatus.Failed)
                    {
                        source.TrySetResult(false);
                        // If the handler canceled the source, this await throws and the catch
                        // below returns false.
                        await source.Task;
                    }

                    // Only Paired counts as success; any other status, including the result of a
                    // refused PIN, gives false.
                    return result.Status == DevicePairingResultStatus.Paired;
                }
                catch (Exception exception)
                {
                    Logger.Error(exception.ToString());

                    return false;
                }
                finally
                {
                    // Unsubscribing in finally keeps the handler, and this call's callback, from
                    // staying attached to the cached device for later pairing attempts.
                    device.DeviceInformation.Pairing.Custom.PairingRequested -= Device_PairingRequested;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception.ToString());

                return false;
            }
        }
        #endregion パブリックメソッド

        #region プライベートフィールド

        /// <summary>
        /// キャッシュ
        /// </summary>
        private static readonly ConcurrentDictionary<UInt64, BLEDeviceSet> BluetoothLeDevices =
            new ConcurrentDictionary<UInt64, BLEDeviceSet>();
        
        /// <summary>
        /// Held by GetBLEDevice and Clear around every multi-step change to the cache.
        /// </summary>
        private static readonly object lockObject = new object();

        #endregion プライベートフィールド

        #region インナークラス

        /// <summary>
        /// Pairs a cached device with the time it was last returned, which drives the 10-second
        /// eviction.
        /// </summary>
        private class BLEDeviceSet
        {
            public BluetoothLEDevice device;
            public DateTimeOffset AccessTimestamp;

        }
        #endregion インナークラス

        #region デリゲート

        /// <summary>
        /// Receives the address being paired and the PIN to confirm, and returns true only when the
        /// user has confirmed that the PIN matches the one shown on the device.
        /// </summary>
        public delegate bool PairingRequestCallback(UInt64 bluetoothAddress, string pin);

        #endregion デリゲート
    }
}
