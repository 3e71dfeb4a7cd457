/*
 * Wraps one received advertisement as a list row. Every property reads straight through to the
 * wrapped AdvertisementData, so the row always reflects that object's current values. The
 * constructor relays the data object's change notifications only for Name and IsPaired.
 * UpdateDeviceInformation is delegated unchanged.
 */
using Milelix.Auth.BelteVex.BluetoothLE;
using System;
using System.ComponentModel;

namespace Milelix.Auth.BelteVex.Pairing.Models
{
    /// <summary>
    /// リストに表示する項目
    /// </summary>
    class BluetoothLEModel : INotifyPropertyChanged
    {
        /// <summary>
        /// 対応するAdvertisementData
        /// </summary>
        private AdvertisementData advertisementData;

        /// <summary>
        /// 表示が必要な変更通知イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bluetoothアドレス
        /// </summary>
        public ulong BluetoothAddress
        {
            get
            {
                return advertisementData.BluetoothAddress;
            }
        }

        /// <summary>
        /// 分散UUID
        /// </summary>
        public Guid DistributedUuid
        {
            get
            {
                return advertisementData.ServiceUuid;
            }
        }

        /// <summary>
        /// 表示に使う値
        /// </summary>
        public string Name
        {
            get
            {
                return advertisementData.Name;
            }
        }

        /// <summary>
        /// 登録対象のデバイスであるかのフラグ
        /// </summary>
        public bool IsValidName
        {
            get
            {
                return advertisementData.IsValidName;
            }
        }

        /// <summary>
        /// ペアリングされているかのフラグ
        /// </summary>
        public bool IsPaired
        {
            get
            {
                return advertisementData.IsPaired;
            }
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="data">参照するAdvertisementData</param>
        public BluetoothLEModel(AdvertisementData data)
        {
            // A null argument throws at the subscription on the next line, so advertisementData is
            // never null once construction succeeds.
            this.advertisementData = data;
            // Only Name and IsPaired changes are passed on, so bindings to BluetoothAddress,
            // DistributedUuid or IsValidName are not told when those values change.
            advertisementData.PropertyChanged += (object sender, PropertyChangedEventArgs args) =>
            {
                // 表示に使うプロパティが変更された場合に表示側に通知し表示を更新する
                if (args.PropertyName == nameof(Name) || args.PropertyName == nameof(IsPaired))
                {
                    // The original args are reused, so their property name matches this class's
                    // property of the same name, but the sender is replaced with this model.
                    PropertyChanged?.Invoke(this, args);
                }
            };
        }

        /// <summary>
        ///  デバイス情報の更新処理
        /// </summary>
        /// <returns>この処理が継続可能ならば true</returns>
        public bool UpdateDeviceInformation()
        {
            // Returns whatever the wrapped data object reports, with no extra handling here.
            return advertisementData.UpdateDeviceInformation();
        }
    }
}
