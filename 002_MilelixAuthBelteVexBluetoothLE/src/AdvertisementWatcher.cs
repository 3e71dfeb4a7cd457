/*
 * Scans for Bluetooth LE advertisements that carry a service UUID matching this app's prefix or a
 * configured distributed UUID, and wraps each accepted one in an AdvertisementData. The continuous
 * path runs from Start, through the Received handler's filters (signal strength, service UUID or
 * the overflow-area bitmask, age, device lookup), to the Received event and, when enabled, a queue
 * that TryDequeue drains. SearchDevicesForPairing runs a separate timed scan that counts distinct
 * matching devices and pairs scan-response names with their advertisements in either arrival
 * order. Both scans share the processing flag, so only one scan runs at a time until Stop or the
 * timed scan ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Milelix.Auth.BelteVex.Common.Logger;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    /// <summary>
    /// Snapshot of one received advertisement plus the device details looked up for its address;
    /// name setters and UpdateDeviceInformation raise PropertyChanged so bound views refresh Name.
    /// </summary>
    public class AdvertisementData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public ulong BluetoothAddress { get; }
        private string _LocalName = null;
        private string _ScanResLocalName = null;
        public Guid ServiceUuid { get; }
        public BLEAdvertisementType AdvertisementType { get; }
        public string LocalName
        {
            get => _LocalName;
            internal set
            {
                _LocalName = value;
                // Name is derived from this value, so its change is raised rather than this
                // property's own.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }
        public string ScanResLocalName
        {
            get => _ScanResLocalName;
            internal set
            {
                _ScanResLocalName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }
        /// <summary>
        /// Precedence is the advertised name, then the scan-response name, then the device's own
        /// name but only when paired; if none is usable, the fixed fallback string is returned.
        /// </summary>
        public string Name
            => string.IsNullOrWhiteSpace(LocalName) == false ? LocalName :
               string.IsNullOrWhiteSpace(ScanResLocalName) == false ? ScanResLocalName :
               string.IsNullOrWhiteSpace(InformationName) == false && IsPaired ? InformationName :
               "不明なデバイス";
        /// <summary>
        /// Checks the same three sources in the same way as Name, so it is true exactly when Name
        /// does not fall through to the fallback string.
        /// </summary>
        public bool IsValidName
            => string.IsNullOrWhiteSpace(LocalName) == false ||
               string.IsNullOrWhiteSpace(ScanResLocalName) == false ||
               (IsPaired && string.IsNullOrWhiteSpace(InformationName) == false);
        public short RawSignalStrengthInDBm { get; }
        public DateTimeOffset Timestamp { get; }
        public ServiceUUIDType UuidType { get; }
        public List<(byte type, byte[] data)> DataSections { get; }
        public List<(ushort companyId, byte[] data)> ManufacturerData { get; }
        public string DeviceId { get; internal set; }
        public string InformationName { get; internal set; }
        public bool IsPaired { get; internal set; }

        /// <summary>
        /// Copies the advertisement payloads into plain arrays so the object no longer depends on
        /// the event args; the device supplies DeviceId, name and pairing state.
        /// </summary>
        public AdvertisementData(BluetoothLEAdvertisementReceivedEventArgs args, BluetoothLEDevice device, Guid serviceUuid, ServiceUUIDType uuidType)
        {
            BluetoothAddress               = args.BluetoothAddress;
            LocalName                      = args.Advertisement.LocalName;
            ServiceUuid                    = serviceUuid;
            AdvertisementType              = (BLEAdvertisementType)args.AdvertisementType;
            RawSignalStrengthInDBm         = args.RawSignalStrengthInDBm;
            Timestamp                      = args.Timestamp;
            UuidType                       = uuidType;
            // Stays null rather than an empty list when the advertisement has no sections, so
            // readers must null-check; ManufacturerData below follows the same rule.
            DataSections                   = null;
            if (args.Advertisement.DataSections.Any())
            {
                DataSections               = new List<(byte type, byte[] data)>();
                foreach (var section in args.Advertisement.DataSections)
                    DataSections.Add((section.DataType, section.Data.ToArray()));
            }
            ManufacturerData               = null;
            if (args.Advertisement.ManufacturerData.Any())
            {
                ManufacturerData           = new List<(ushort companyId, byte[] data)>();
                foreach (var section in args.Advertisement.ManufacturerData)
                    ManufacturerData.Add((section.CompanyId, section.Data.ToArray()));
            }
            DeviceId                       = device.DeviceId;
            InformationName                = device.Name;
            IsPaired                       = device.DeviceInformation.Pairing.IsPaired;
        }
        // デバイス情報を取得できたかを返す
        public bool UpdateDeviceInformation()
        {
            // If the lookup returns null, false is returned and the previous DeviceId,
            // InformationName and IsPaired are kept unchanged.
            BluetoothLEDevice device = BLEDeviceUtil.UpdateBLEDevice(this.BluetoothAddress);
            if (device == null) return false;
            DeviceId                       = device.DeviceId;
            InformationName                = device.Name;
            IsPaired                       = device.DeviceInformation.Pairing.IsPaired;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DeviceId)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InformationName)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPaired)));
            // Name and IsValidName are derived from these values, so their changes are raised too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValidName)));
            return true;
        }
    }
    /// <summary>
    /// Wraps a platform advertisement watcher with app-specific filtering; at most one scan
    /// (continuous or timed) runs at a time, guarded by the processing flag.
    /// </summary>
    public class AdvertisementWatcher
    {
        /// <summary>
        /// Counted in bytes; BelteVexServiceUuid doubles it to 30 hex characters of the "N" string
        /// form.
        /// </summary>
        private const int ServiceUuidPrefix = 15;
        private bool processing                               = false;
        public  bool IsRunning                                { get => processing; }
        #region Events
        public  event Action<AdvertisementWatcher, AdvertisementData> Received;
        #endregion
        private BluetoothLEAdvertisementWatcher Watcher       = null;
        public  bool                            EnableQueuing { get; set; }
        private readonly object                 lockObject    = new object();
        private readonly ConcurrentQueue<AdvertisementData> AdvertisementQueue = new ConcurrentQueue<AdvertisementData>();
        private static readonly Guid ServiceUuid = Guid.Parse( "DD0FC24B-83B5-42FA-AE15-998E1FF0C24A");
        /// <summary>
        /// Indexed by the last byte of DistributedUuid; the looked-up value is used as a bit
        /// position in a 16-byte mask.
        /// </summary>
        private static readonly byte[] OverflowBitmaskBits = new byte[]
        {
            14,   7,  28,  21,  42,  35,  56,  49,  70,  79,  84,  93,  98, 107, 112, 121,  30,  23,  12,   5,  58,  51,  40,  33,  86,  95,  68,  77, 114, 123,  96, 105,
            39,  46,  53,  60,   3,  10,  17,  24, 111, 102, 125, 116,  75,  66,  89,  80,  55,  62,  37,  44,  19,  26,   1,   8, 127, 118, 109, 100,  91,  82,  73,  64,
            92,  85,  78,  71, 120, 113, 106,  99,  20,  29,   6,  15,  48,  57,  34,  43,  76,  69,  94,  87, 104,  97, 122, 115,   4,  13,  22,  31,  32,  41,  50,  59,
           117, 124, 103, 110,  81,  88,  67,  74,  61,  52,  47,  38,  25,  16,  11,   2, 101, 108, 119, 126,  65,  72,  83,  90,  45,  36,  63,  54,   9,   0,  27,  18,
            42,  35,  56,  49,  14,   7,  28,  21,  98, 107, 112, 121,  70,  79,  84,  93,  58,  51,  40,  33,  30,  23,  12,   5, 114, 123,  96, 105,  86,  95,  68,  77,
             3,  10,  17,  24,  39,  46,  53,  60,  75,  66,  89,  80, 111, 102, 125, 116,  19,  26,   1,   8,  55,  62,  37,  44,  91,  82,  73,  64, 127, 118, 109, 100,
           120, 113, 106,  99,  92,  85,  78,  71,  48,  57,  34,  43,  20,  29,   6,  15, 104,  97, 122, 115,  76,  69,  94,  87,  32,  41,  50,  59,   4,  13,  22,  31,
            81,  88,  67,  74, 117, 124, 103, 110,  25,  16,  11,   2,  61,  52,  47,  38,  65,  72,  83,  90, 101, 108, 119, 126,   9,   0,  27,  18,  45,  36,  63,  54
        };
        /// <summary>
        /// When left empty, UUID matching uses the 15-byte prefix and the overflow-area check is
        /// skipped.
        /// </summary>
        public Guid DistributedUuid { get; set; } = Guid.Empty;
        /// <summary>
        /// Advertisements at or below this RSSI are dropped; with the default -80, a -80 dBm
        /// reading is rejected and -79 dBm is accepted.
        /// </summary>
        public short SignalStrength { get; set; } = -80;


        public AdvertisementWatcher(){}
        /// <summary>
        /// Stops any running watcher when the object is collected.
        /// </summary>
        ~AdvertisementWatcher() { this.Stop();  }
        /// <summary>
        /// Returns the first advertised UUID whose "N" string starts with the expected text, or
        /// Guid.Empty. Without DistributedUuid the first 30 hex characters of ServiceUuid must
        /// match; with it the full 32 characters must be equal.
        /// </summary>
        public Guid BelteVexServiceUuid(IList<Guid> serviceUuids)
        {
            int prefix = ServiceUuidPrefix * 2;
            string rawUuid = ServiceUuid.ToString("N").Substring(0, prefix);
            if (DistributedUuid != Guid.Empty)
            {
                rawUuid = DistributedUuid.ToString("N");
                prefix  = rawUuid.Length;
            }
            foreach(Guid uuid in serviceUuids)
            {
                if (uuid.ToString("N").Substring(0, prefix) == rawUuid)
                {
                    return uuid;
                }
            }
            return Guid.Empty;
        }
        // Overflow Area Mask の検索
        // 自身の UUID のビットが立っているか
        private bool CheckOverflowAreaMask(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Only connectable undirected advertisements and scan responses are checked for the
            // overflow mask.
            if (args.AdvertisementType != BluetoothLEAdvertisementType.ConnectableUndirected &&
                args.AdvertisementType != BluetoothLEAdvertisementType.ScanResponse)
                return false;
            if (DistributedUuid == Guid.Empty)
                return false;
            // UUID の末尾1バイトでビット位置を割り出す
            var uuid = DistributedUuid.ToString("N");
            // The last two hex characters parse to 0 to 255 and select the bit position from the
            // table.
            byte position = OverflowBitmaskBits[Convert.ToUInt16(uuid.Substring(uuid.Length - 2), 16)];
            // ビットを立てる
            byte[] bits = new byte[16];
            // Positions count from the end of the array: for position 19, bits[15 - 2] gets 1 <<
            // 3, i.e. 0x08.
            bits[bits.Length - 1 - position / 8] |= (byte)(1 << position % 8);

            // OverflowArea 検索
            foreach (var manufacture in args.Advertisement.ManufacturerData)
            {
                // ManufacturerID は 0x004C であるか
                if (manufacture.CompanyId == 0x004C)
                {
                    var data = manufacture.Data.ToArray();
                    // Type は 0x01 であるか
                    if (data.Length >= 1 + bits.Length && data[0] == 0x01)
                    {
                        var check = true;
                        for (int i=0; i < bits.Length; i++)
                        {
                            // Every bit set in the expected mask must also be set in the data;
                            // extra bits in the data do not matter.
                            if ((data[1+i] & bits[i]) != bits[i])
                                check = false;
                        }
                        // ビットが立っていたら OverflowArea があるということ
                        if (check) return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns immediately if any scan is already running; otherwise it clears queued data and
        /// the BLEDeviceUtil state before creating a fresh watcher.
        /// </summary>
        public void Start()
        {
            lock(lockObject)
            {
                if (processing) return;
                processing = true;
                ClearQueue();
                BLEDeviceUtil.Clear();
                Watcher = new BluetoothLEAdvertisementWatcher();
                Logger.Info($"BluetoothLEAdvertisementWatcher 初期化完了 ({this.Watcher.GetHashCode()})");
                Watcher.Stopped += (BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args) =>
                {
                    Logger.Info($"BluetoothLEAdvertisementWatcher 停止 ({this.Watcher.GetHashCode()})");
                    // A watcher aborted by the system (e.g. the radio switched off) is no longer
                    // running, so a later Start must be able to begin a new one.
                    if (args.Error != BluetoothError.Success) processing = false;
                };
                // Active scanning asks devices for scan responses in addition to their
                // advertisements.
                Watcher.ScanningMode = BluetoothLEScanningMode.Active;
                Watcher.Received += (BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args) =>
                {
                    // 電波強度が条件を満たしていなければ中止
                    if ( args.RawSignalStrengthInDBm <= SignalStrength)
                        return;
                    // サービスUUID 確認
                    bool found = false;
                    var serviceUuid = this.BelteVexServiceUuid(args.Advertisement.ServiceUuids);
                    if (serviceUuid != Guid.Empty) found = true;

                    // OverflowArea にユーザー端末の UUID が無ければ中断
                    bool overflowAreaMasked = false;
                    // The overflow mask is consulted only when no advertised UUID matched.
                    if (!found && CheckOverflowAreaMask(args)) overflowAreaMasked = true;
                    if (!found && !overflowAreaMasked) return;

                    // OverflowArea の場合は DistributedUuid を利用する
                    if (overflowAreaMasked) serviceUuid = DistributedUuid;

                    // Timestamps が 1秒以上前のデータは破棄
                    if ((DateTimeOffset.Now - args.Timestamp).TotalSeconds > 1)
                        return;
                    // args.BluetoothAddress から BluetoothLEDevice を返す
                    var device = BLEDeviceUtil.GetBLEDevice(args.BluetoothAddress);
                    if (device == null) return;

                    // Overflow matches are tagged OverflowArea and carry DistributedUuid instead
                    // of an advertised UUID.
                    AdvertisementData data = new AdvertisementData(args, device, serviceUuid, found ? ServiceUUIDType.ServiceUUID : ServiceUUIDType.OverflowArea);

                    // Subscribers are notified first; the item is queued afterwards only if
                    // EnableQueuing is set, otherwise it is available only through the event.
                    this.Received?.Invoke(this, data);

                    if (EnableQueuing)
                        this.AdvertisementQueue.Enqueue(data);
                };
                Watcher.Start();
            }
        }
        /// <summary>
        /// Drains the queue item by item until it is empty.
        /// </summary>
        public void ClearQueue()
        {
            while(AdvertisementQueue.TryDequeue(out var value)) { }
        }
        /// <summary>
        /// Returns false when nothing is queued.
        /// </summary>
        public bool TryDequeue(out AdvertisementData data) => this.AdvertisementQueue.TryDequeue(out data);

        /// <summary>
        /// 周りの Bluetooth 機器をスキャンしてサービスUUID のあるデバイスを見つける
        /// </summary>
        public async Task<int> SearchDevicesForPairing(int duration)
        {
            // Set by any advertisement received, even a weak one, so it separates "nothing heard
            // at all" (-1) from "heard devices but none matched" (0).
            bool found                                  = false;
            // Scan-response names per address, kept so an advertisement arriving after its scan
            // response can still pick up the name.
            var namesDictionary                         = new ConcurrentDictionary<ulong, string>();
            // Holds one entry per address; TryAdd makes each device count and notify only once per
            // search.
            var dataDictionary                          = new ConcurrentDictionary<ulong, AdvertisementData>();

            lock (lockObject)
            {
                // Returns 0 without scanning when another scan already holds the processing flag.
                if (processing) return 0;
                processing = true;
            }
            int count                                   = 0;

            this.ClearQueue();
            BLEDeviceUtil.Clear();

            // サービスUUID を持つデバイスを検索する
            var watcher                                 = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode                        = BluetoothLEScanningMode.Active;
            watcher.Received += (BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args) =>
            {
                found                                   = true;

                // 電波強度が条件を満たしていなければ中止
                if (args.RawSignalStrengthInDBm <= SignalStrength)
                    return;

                // Scan responses only supply names: the name is stored for later, and applied at
                // once if the advertisement for that address was already accepted.
                if (args.AdvertisementType == BluetoothLEAdvertisementType.ScanResponse)
                {
                    if (string.IsNullOrWhiteSpace(args.Advertisement.LocalName)) return;
                    namesDictionary.TryAdd(args.BluetoothAddress, args.Advertisement.LocalName);
                    if (dataDictionary.TryGetValue(args.BluetoothAddress, out var value))
                    {
                        value.ScanResLocalName = args.Advertisement.LocalName;
                    }
                }
                else
                {
                    // サービスUUID 確認
                    var serviceUuid = this.BelteVexServiceUuid(args.Advertisement.ServiceUuids);
                    if (serviceUuid == Guid.Empty) return;

                    // Addresses already reported by BLEDeviceUtil are skipped.
                    if (BLEDeviceUtil.Exists(args.BluetoothAddress)) return;

                    // args.BluetoothAddress から BluetoothLEDevice を返す
                    var device = BLEDeviceUtil.GetBLEDevice(args.BluetoothAddress);
                    if (device == null) return;

                    var data = new AdvertisementData(args, device, serviceUuid, ServiceUUIDType.ServiceUUID);
                    if (dataDictionary.TryAdd(args.BluetoothAddress, data))
                    {
                        count++;

                        // Covers the order in which the scan response arrived before the
                        // advertisement.
                        if (namesDictionary.TryGetValue(args.BluetoothAddress, out var name))
                        {
                            data.ScanResLocalName = name;
                        }
                        this.Received?.Invoke(this, data);

                        if (EnableQueuing)
                            this.AdvertisementQueue.Enqueue(data);
                    }
                }
            };
            try
            {
                // If starting fails, the flag is released and -1 is returned so a later scan can
                // still begin.
                watcher.Start();
            }
            catch (Exception ex)
            {
                Logger.Error($"Watcher 開始時に例外発生 {ex}");
                processing = false;
                return -1;
            }
            // The scan runs for the given number of seconds, then the watcher is stopped and the
            // flag released.
            await Task.Delay(TimeSpan.FromSeconds(duration));
            watcher.Stop();
            processing = false;
            // Returns the number of distinct matching devices, or -1 if no advertisement at all
            // arrived during the scan.
            return found ? count : -1;
        }
        /// <summary>
        /// Stops only the watcher created by Start; it also clears the processing flag.
        /// </summary>
        public void Stop()
        {
            lock (lockObject)
            {
                this.Watcher?.Stop();
                this.processing = false;
            }
        }
    }
}
