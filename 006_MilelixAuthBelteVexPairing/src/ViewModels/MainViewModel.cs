/*
 * Drives the pairing window. StartRefresh starts two background loops that share lockObject: one
 * scans for advertising phones and adds unseen addresses, and the other drops entries that are
 * stale or that repeat an address. Every list change is posted to the UI dispatcher and runs under
 * that same lock. ConnectAction sets IsProcessing to end both loops, opens a GATT session with the
 * selected phone, sends a registration request with a new token and awaits notifyTaskSource;
 * NotifyReceived or CancelAction completes that task. Its finally block restarts scanning on every
 * exit from the try.
 */
using Milelix.Auth.BelteVex.BluetoothLE;
using Milelix.Auth.BelteVex.Common;
using Milelix.Auth.BelteVex.Common.DzSetting;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.Pairing.Models;
using Reactive.Bindings;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Milelix.Auth.BelteVex.Pairing.ViewModels
{
    /// <summary>
    /// MainViewのViewModel
    /// </summary>
    class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// アプリケーション名
        /// </summary>
        const string applicationName = "DZ Pass";

        /// <summary>
        /// 近接スキャン間隔(秒)
        /// </summary>
        const int watcherInterval = 5;

        /// <summary>
        /// アドバタイズ受信の有効時間(秒)
        /// </summary>
        const int deviceTimeoutSpan = 10;

        /// <summary>
        /// ヘルプページURL
        /// </summary>
        const string onlineHelp = "https://www.vendor.example/BelteVex/faq.html";

        /// <summary>
        /// ファイルパス
        /// </summary>
        const string ivFilePath = @"C:\BelteVex\InitializationVector.dat";

        /// <summary>
        /// エラー応答コードの値 0x11 (スマートフォン状態エラー)
        /// </summary>
        const byte ErrorCodeSmartphoneNotReady = 0x11;

        /// <summary>
        /// 現在登録処理中のBluetoothLEModel
        /// </summary>
        BluetoothLEModel targetBluetoothLEModel = null;

        /// <summary>
        /// ボタン送信待ちのTaskを操作するTaskCompletionSource
        /// </summary>
        TaskCompletionSource<bool> notifyTaskSource = null;

        /// <summary>
        /// 一覧の走査と変更を排他するロック。UI スレッドでの変更もこのロックの中で行う
        /// </summary>
        readonly object lockObject = new object();

        /// <summary>
        /// StartRefresh の呼び出し回数。前回の呼び出しのループは、これが変わると終了する
        /// </summary>
        volatile int refreshGeneration = 0;

        /// <summary>
        /// デバイスが選択されているかどうか
        /// </summary>
        public bool IsSelected
        {
            // Computed on each read; the constructor's SelectedItem subscription raises
            // PropertyChanged for this name so bindings read it again whenever the selection
            // changes.
            get { return SelectedItem.Value != null; }
        }

        /// <summary>
        /// プロパティ変更通知イベント
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// プロパティ変更通知メソッド
        /// </summary>
        /// <param name="name">プロパティ名</param>
        private void OnPropertyChanged(string name = null)
        {
            // The default null name means all properties changed, following the
            // INotifyPropertyChanged convention.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// ユーザUUIDのタイムスタンプ許容誤差
        /// </summary>
        private readonly TimeSpan UserUuidTimeTolerance = TimeSpan.FromSeconds(60);

        /// <summary>
        /// ListViewに渡すデータへの参照
        /// </summary>
        public ReactiveCollection<BluetoothLEModel> ListViewData { get; set; } = new ReactiveCollection<BluetoothLEModel>();

        /// <summary>
        /// リストで選択されているアイテムへの参照
        /// </summary>
        public ReactiveProperty<BluetoothLEModel> SelectedItem { get; set; } = new ReactiveProperty<BluetoothLEModel>();

        /// <summary>
        /// Bluetoothが使用可能かを示す値への参照
        /// </summary>
        public ReactiveProperty<bool> IsBluetoothEnabled { get; set; } = new ReactiveProperty<bool>(initialValue: false, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 検索中かどうかへの参照
        /// </summary>
        public ReactiveProperty<bool> IsSearching { get; set; } = new ReactiveProperty<bool>(initialValue: false, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 実行中かどうかへの参照
        /// </summary>
        public ReactiveProperty<bool> IsProcessing { get; set; } = new ReactiveProperty<bool>(initialValue: false, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// トークンへの参照
        /// </summary>
        public ReactiveProperty<string> Token { get; set; } = new ReactiveProperty<string>("", mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// デバイス登録されているかの値への参照
        /// </summary>
        public ReactiveProperty<bool> IsDeviceRegistered { get; set; } = new ReactiveProperty<bool>(initialValue: true, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

        /// <summary>
        /// 登録されているデバイス名への参照
        /// </summary>
        public ReactiveProperty<string> RegisteredDeviceName { get; set; } = new ReactiveProperty<string>();

        /// <summary>
        /// コンストラクター
        /// </summary>
        public MainViewModel()
        {
            // 登録ボタンのReactive Property
            var registerButtonFlag = new ReactivePropertySlim<bool>(initialValue: true, mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe);

            // 登録ボタンのコマンド
            PairingCommand = registerButtonFlag.ToAsyncReactiveCommand().WithSubscribe(ConnectAction);

            // キャンセルボタンのコマンド
            CancelCommand = new ReactiveCommand().WithSubscribe(CancelAction);

            // 解除ボタンのコマンド
            DeleteCommand = registerButtonFlag.ToReactiveCommand(initialValue: true).WithSubscribe(DeleteAction);

            // ヘルプのコマンド
            BrowseOnlineHelpCommand = registerButtonFlag.ToReactiveCommand(initialValue: true).WithSubscribe(BrowseOnlineHelpAction);

            // リストで選択されているアイテムの変更通知
            SelectedItem.Subscribe(_ => OnPropertyChanged(nameof(IsSelected)));

            // アプリケーションの設定情報を読み込む
            LoadSetting();

            // リフレッシュ開始
            StartRefresh();
        }

        /// <summary>
        /// アプリケーションの設定情報を読み込む
        /// </summary>
        private bool LoadSetting()
        {
            // DZ Passの登録デバイス情報を読み込む
            var registeredData = DzSetting.LoadRegisteredDevice();

            // 登録情報を反映する
            if (registeredData != null && !string.IsNullOrWhiteSpace(registeredData.DeviceName))
            {
                // The flag and name are set only when a stored record has a non-blank device name;
                // otherwise RegisteredDeviceName keeps its previous value, which is null on first
                // load.
                IsDeviceRegistered.Value = true;
                RegisteredDeviceName.Value = registeredData.DeviceName;
            }
            else
            {
                IsDeviceRegistered.Value = false;
                // Returns false when nothing is stored or the stored name is null, empty or
                // whitespace.
                return false;
            }
            return true;
        }

        /// <summary>
        /// リスト表示を開始する
        /// </summary>
        private void StartRefresh()
        {
            // とりあえずBluetoothを使用可能とする
            IsBluetoothEnabled.Value = true;

            // 削除対象候補抽出用
            ConcurrentDictionary<ulong, DateTimeOffset> lastReceived = new ConcurrentDictionary<ulong, DateTimeOffset>();
            // lastReceived is new for each StartRefresh call, and generation tells this call's
            // loops from those of a later call.
            int generation = ++refreshGeneration;

            // Two background loops run here: one scans and adds phones, the other drops stale or
            // duplicate entries. Both end once IsProcessing is true, which pauses scanning during
            // a registration attempt, or once a later StartRefresh call has begun new loops, as
            // ConnectAction does afterwards even when Cancel cleared IsProcessing before these
            // loops saw it set.
            Task.Run(() =>
            {
                // Set once per StartRefresh call, not once per scan.
                IsSearching.Value = true;
                // Checked once per cycle, so a scan already running (watcherInterval seconds plus
                // the one-second pause) finishes before the loop notices IsProcessing or a newer
                // generation.
                while (!IsProcessing.Value && generation == refreshGeneration)
                {
                    // Removals are only queued to the UI thread, so an invalid entry can still be
                    // listed on the next cycle and be queued again; Remove on an item already gone
                    // just returns false.
                    lock (lockObject)
                    {
                        // リストにある登録不可のデバイスを削除
                        for (var index = ListViewData.Count - 1; index >= 0; index--)
                        {
                            if (!ListViewData[index].IsValidName)
                            {
                                // Copied to a local so the posted lambda removes this model
                                // object, not whatever sits at this index when the dispatcher runs
                                // it.
                                var invalidModel = ListViewData[index];
                                ChangeListOnScheduler(() => ListViewData.Remove(invalidModel));
                            }
                        }
                    }

                    // A fresh watcher and handler are created each cycle.
                    var watcher = new AdvertisementWatcher();
                    // Runs for each received advertisement: it stamps the address's receive time,
                    // then adds a row only if no listed entry has that address.
                    watcher.Received += (AdvertisementWatcher sender, AdvertisementData data) =>
                    {
                        lock (lockObject)
                        {
                            // 削除対象候補一覧に加える
                            lastReceived[data.BluetoothAddress] = DateTimeOffset.Now;

                            // 表示済みリストに含まれていないならば新たに表示を行う
                            foreach (var item in ListViewData)
                            {
                                // Only the address is compared, so a known device gets its
                                // timestamp refreshed above and is not added again.
                                if (item.BluetoothAddress == data.BluetoothAddress)
                                {
                                    // Returning from inside the lock also skips the
                                    // IsBluetoothEnabled update below for devices that are already
                                    // listed.
                                    return;
                                }
                            }

                            // 新規デバイス抽出ならば表示追加
                            var model = new BluetoothLEModel(data);
                            // The add is deferred, so a second advertisement for the same address
                            // arriving before it runs queues another add; the cleanup loop's
                            // duplicate pass removes the later copy.
                            ChangeListOnScheduler(() => ListViewData.Add(model));
                            // x12 writes the address as at least 12 lowercase hexadecimal digits,
                            // padded with zeros.
                            Logger.Info($"[{data.BluetoothAddress:x12}] リストに追加 ({model.Name})");
                        }
                        // Any received advertisement is taken as evidence that Bluetooth works.
                        IsBluetoothEnabled.Value = true;
                    };

                    // Blocks this pool thread for the watcherInterval (5-second) scan; meanwhile
                    // the handler above may run on other threads.
                    int searchResult = watcher.SearchDevicesForPairing(watcherInterval).Result;
                    // 異常な値が入った場合はBluetoothを無効として扱う
                    IsBluetoothEnabled.Value = (searchResult != -1 || ListViewData.Count > 0);
                    // Each cycle therefore lasts roughly 5 + 1 = 6 seconds plus list maintenance.
                    Task.Delay(1000).Wait();
                }
                // Loops replaced by a later StartRefresh call leave the new loop's state as it is.
                if (generation == refreshGeneration)
                {
                    IsSearching.Value = false;
                }
            });

            Task.Run(() =>
            {
                // 最終受信時間を初期化
                lock (lockObject)
                {
                    foreach (var item in ListViewData)
                    {
                        // Without this seeding, entries kept from an earlier refresh would have no
                        // timestamp in this new dictionary, TryGetValue below would skip them, and
                        // they would never time out.
                        lastReceived[item.BluetoothAddress] = DateTimeOffset.Now;
                    }
                }

                while (!IsProcessing.Value && generation == refreshGeneration)
                {
                    lock (lockObject)
                    {
                        // One time is taken for the whole pass, so every entry is measured against
                        // the same moment.
                        DateTimeOffset now = DateTimeOffset.Now;

                        // 長時間受信が無いデバイスを表示一覧から削除
                        for (var index = ListViewData.Count - 1; index >= 0; index--)
                        {
                            // A model already queued for removal may still be listed here and be
                            // queued again, which is harmless.
                            BluetoothLEModel model = ListViewData[index];
                            ulong address = model.BluetoothAddress;

                            // 有効時間を過ぎたデバイスを削除
                            if (lastReceived.TryGetValue(address, out DateTimeOffset receivedTime))
                            {
                                // Strictly greater than deviceTimeoutSpan: last heard at t and
                                // checked at t+10.5 s gives 10.5 > 10, so it is removed; exactly
                                // t+10 is kept.
                                if (now - receivedTime > TimeSpan.FromSeconds(deviceTimeoutSpan))
                                {
                                    // Addresses with no timestamp in lastReceived are never
                                    // removed by this check.
                                    Logger.Info($"[{address:x12}] {deviceTimeoutSpan} 秒間応答が無かったためデバイス一覧から削除します。 ({model.Name})");
                                    ChangeListOnScheduler(() => ListViewData.Remove(model));
                                }
                            }

                            // 重複のある末尾部分を削除
                            for (var index2 = 0; index2 < index; index2++)
                            {
                                // Each entry is compared with every earlier index, so the first
                                // entry for an address stays and later ones go; for example, with
                                // [A, B, A] the entry at index 2 matches index 0 and is removed.
                                if (ListViewData[index2].BluetoothAddress == model.BluetoothAddress)
                                {
                                    ChangeListOnScheduler(() => ListViewData.Remove(model));
                                }
                            }
                        }
                    }

                    // 1秒ごとにチェック
                    Task.Delay(1000).Wait();
                }
            });
        }

        /// <summary>
        /// 一覧の変更を UI スレッドで、走査と同じロックの中で行う
        /// </summary>
        /// <param name="change">一覧の変更処理</param>
        private void ChangeListOnScheduler(Action change)
        {
            // BeginInvoke queues the change without waiting, so a background loop that holds
            // lockObject can post changes without blocking on the UI thread, which takes the same
            // lock below.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Taking the lock on the UI thread keeps a change from running while a loop or the
                // Received handler is iterating ListViewData.
                lock (lockObject)
                {
                    change();
                }
            }));
        }

        /// <summary>
        /// 登録ボタンのコマンド
        /// </summary>
        public AsyncReactiveCommand PairingCommand { get; }

        /// <summary>
        /// 登録ボタンの処理
        /// </summary>
        private async Task ConnectAction()
        {
            // 登録対象のBluetoothLEModel
            BluetoothLEModel model = SelectedItem.Value;

            // 選択されていない場合は処理を行わない
            if (model == null)
            {
                // Returning before the try means the finally's StartRefresh does not run, so the
                // current scan loops continue untouched.
                return;
            }
            // The same early return applies to the invalid-name check below; neither path stops
            // scanning.
            Logger.Info($"[{model.BluetoothAddress:x12}] 登録処理開始 (Distributed UUID: {model.DistributedUuid}, Name: {model.Name})");

            // 登録対象外のデバイスならば処理を行わない
            if (!model.IsValidName)
            {
                Logger.Warning($"[{model.BluetoothAddress:x12}] このデバイスは登録できません。");
                MessageBox.Show("このデバイスは登録できません。", applicationName);
                return;
            }

            // Declared outside the try so the finally can dispose it, and the null-conditional
            // call covers the case where it was never created.
            GattSession session = null;

            // ここからボタン押下待ち処理
            try
            {
                // 検索状態をオフにする
                IsSearching.Value = false;

                // 処理中状態をオンにする
                IsProcessing.Value = true;

                // トークンを空にする
                Token.Value = "";

                // Setting IsProcessing above makes both refresh loops stop at their next check,
                // and this field tells NotifyReceived and CancelAction that an attempt is running.
                targetBluetoothLEModel = model;
                GattSession.IvFilePath = ivFilePath;

                // A new source is made for each attempt; completion uses TrySetResult, so the
                // first of Cancel or the phone's response decides the outcome and later calls are
                // ignored.
                notifyTaskSource = new TaskCompletionSource<bool>();

                Logger.Info($"[{model.BluetoothAddress:x12}] GATT Session 開始");
                session = new GattSession(GattSessionType.DeviceRegistration, model.BluetoothAddress, model.DistributedUuid, true);
                
                // This failure, and every other return below, passes through the finally, which
                // resets state and restarts scanning.
                if (!await session.StartAsync())
                {
                    Logger.Warning($"[{model.BluetoothAddress:x12}] デバイス登録に失敗しました。Windowsとスマートフォン側のBluetooth設定をOFF/ONにしてから再度お試しください。");
                    MessageBox.Show("デバイス登録に失敗しました。\r\nWindowsとスマートフォン側のBluetooth設定をOFF/ONにしてから再度お試しください。", applicationName);
                    return;
                }

                // PDUサイズをチェックする
                if (!session.CheckPduSize())
                {
                    Logger.Warning($"[{model.BluetoothAddress:x12}] お使いのスマートフォンはサポート外です。");
                    MessageBox.Show("お使いのスマートフォンはサポート外です。", applicationName);
                    return;
                }

                // タスクを操作したか？
                if (notifyTaskSource.Task.IsCompleted) return;

                // デバイス登録応答受信のイベントを登録する
                session.RegisterDeviceResponseReceived += NotifyReceived;

                // 登録デバイス要求送信
                byte[] token = GattSession.GenerateTokenForRegisterDevice();
                // This is reached only if Cancel did not complete the task during session start
                // and the PDU check, and the handler was attached before the request so the
                // response is not missed.
                Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録要求送信開始");
                var result = await session.SendRegisterDeviceRequestAsync(token, Environment.MachineName);

                // Any result other than Success ends the attempt, and ShowRegisterDeviceError
                // chooses what to tell the user.
                if (result.ResultType != GattWriteReportResultTypes.Success)
                {
                    // デバイス登録失敗
                    ShowRegisterDeviceError(model, result.ResultType, result.ErrorCode);
                    return;
                }

                Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録要求送信終了");
                // The token is published only after the request succeeded; it was cleared at the
                // start of the attempt.
                Token.Value = token.Join("");

                // デバイス登録応答受信待ち(ユーザがボタンを押すまで停止)
                bool answer = await notifyTaskSource.Task;

                // タスクを操作したか？
                if (!answer) return;

                // Reached only when NotifyReceived completed the wait with true after saving the
                // registration; Cancel, refusal and save failure all give false and return above.
                Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録完了通知送信開始");
                var completionResult = await session.SendRegisterDeviceCompletion();

                // A failed completion notice is only logged, and the attempt still counts as a
                // success because the registration was already saved.
                if (completionResult.ResultType != GattWriteReportResultTypes.Success)
                {
                    // デバイス登録完了通知失敗
                    Logger.Warning($"[{model.BluetoothAddress:x12}] デバイス登録完了通知の送信に失敗しました。");
                }
                else
                {
                    Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録完了通知送信終了");
                }

                // ここまで来られたなら、登録成功
                IsDeviceRegistered.Value = true;
                RegisteredDeviceName.Value = model.Name;
                Logger.Info($"[{model.BluetoothAddress:x12}] 登録に成功しました。");
                // Invoke runs the box on the UI thread and blocks until it is closed, so Shutdown
                // follows only after the user dismisses it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("登録に成功しました。", applicationName);
                });
                // Shutdown is only requested here; the finally below still runs, resetting state
                // and calling StartRefresh.
                Application.Current.Shutdown();
            }
            finally
            {
                // 処理中状態を解除
                IsProcessing.Value = false;
                // Clearing this makes late NotifyReceived or CancelAction calls return at their
                // null check.
                targetBluetoothLEModel = null;

                // ラムダ解放用にDisposeする
                session?.Dispose();

                // リスト表示を更新
                StartRefresh();
            }
        }

        /// <summary>
        /// デバイス登録応答のエラー応答メッセージを表示する
        /// </summary>
        /// <param name="model">エラーが発生したBluetoothLEModel</param>
        /// <param name="resultType">結果種別</param>
        /// <param name="errorCode">エラーコード</param>
        private void ShowRegisterDeviceError(BluetoothLEModel model, GattWriteReportResultTypes resultType, byte errorCode)
        {
            // An empty message means the result has no user-facing text and is only logged.
            string message = "";
            switch (resultType)
            {
                case GattWriteReportResultTypes.Error:
                    // Error results with any other code leave the message empty.
                    if (errorCode == ErrorCodeSmartphoneNotReady)
                    {
                        message = "デバイス登録に失敗しました。\r\nスマートフォン側のDZ Passを「設定」の「デバイス登録」画面を表示した状態で再度お試しください。";
                    }
                    break;
                case GattWriteReportResultTypes.Timeout:
                // Timeout and Failed share one message.
                case GattWriteReportResultTypes.Failed:
                    message = "デバイス登録に失敗しました。\r\nWindowsとスマートフォン側のBluetooth設定をOFF/ONにしてから再度お試しください。";
                    break;
            }

            // メッセージが空でなければ表示する
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Line breaks are removed so the log entry stays on one line.
                Logger.Warning($"[{model.BluetoothAddress:x12}] {message.Replace("\r\n", "")} (ResultType : {resultType}, ErrorCode : {errorCode})");
                MessageBox.Show(message, applicationName);
            }
            else
            {
                // Covers Error codes other than ErrorCodeSmartphoneNotReady and any result type
                // not listed above.
                Logger.Warning($"[{model.BluetoothAddress:x12}] 不明なエラーが発生しました (ResultType : {resultType}, ErrorCode : {errorCode})");
            }
        }

        /// <summary>
        /// 通知を受信した場合の処理
        /// </summary>
        /// <param name="sender">送信元のGattSession</param>
        /// <param name="args">受信した通知データ</param>
        public void NotifyReceived(GattSession sender, RegisterDeviceResponseReceivedEventArgs args)
        {
            // Every message box here goes through Dispatcher.Invoke, so this handler works on
            // whatever thread the session raises the event.
            bool permitFlag = args.PermitFlag;
            DateTimeOffset timestamp = args.Timestamp;
            byte[] token = args.Token;
            Guid userUuid = args.UserUuid;

            // 処理対象のデバイス
            BluetoothLEModel model = targetBluetoothLEModel;

            // 処理対象のデバイスがnullなら抜ける
            if (model == null) return;

            Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録応答受信 (許可フラグ : {permitFlag}, TimeStamp : {timestamp:O})");

            // A response that arrives after Cancel, or a second response, finds the task already
            // completed and is dropped before anything is saved.
            if (notifyTaskSource.Task.IsCompleted)
            {
                Logger.Warning($"[{model.BluetoothAddress:x12}] キャンセル後にデバイス登録応答を受信したため処理を中断します。");
                return;
            }

            // デバイス登録が拒否された場合
            if (!permitFlag)
            {
                // Completing with false makes ConnectAction return without sending the completion
                // notice.
                notifyTaskSource.TrySetResult(false);
                Logger.Warning($"[{model.BluetoothAddress:x12}] デバイス登録が拒否されました。");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("デバイス登録が拒否されました。", applicationName);
                });
                return;
            }

            // ファイルを保存する
            if (!DzSetting.SaveRegisteredDevice(
                new RegisteredDeviceData
                {
                    DeviceName = model.Name,
                    UserUUID = userUuid,
                    DistributedUUID = model.DistributedUuid,
                    Token = token
                }))
            {
                // A save failure also completes with false, so the device is never marked as
                // registered.
                notifyTaskSource.TrySetResult(false);
                Logger.Warning($"[{model.BluetoothAddress:x12}] ユーザ情報の保存に失敗しました。");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("ユーザ情報の保存に失敗しました。", applicationName);
                });
                return;
            }

            // DZ Passのメイン設定を初期化する
            DzSetting.ResetBeltevexSetting();

            // The record is saved and the main settings are reset before the task completes with
            // true, so ConnectAction resumes with the registration already stored.
            Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録処理完了");

            // 登録成功
            notifyTaskSource.TrySetResult(true);
        }

        /// <summary>
        /// キャンセルボタンのコマンド
        /// </summary>
        public ReactiveCommand CancelCommand { get; }

        /// <summary>
        /// キャンセルボタンがクリックされたときの処理
        /// </summary>
        private void CancelAction()
        {
            // Null when no attempt is running, so pressing Cancel while idle does nothing.
            BluetoothLEModel model = targetBluetoothLEModel;
            if (model == null) return;
            Logger.Info($"[{model.BluetoothAddress:x12}] デバイス登録をキャンセルしました");

            // 応答待ちのタスクを完了させる
            notifyTaskSource.TrySetResult(false);
            // Scanning is not restarted here; ConnectAction sees the false result when its await
            // resumes, and its finally calls StartRefresh.
            IsProcessing.Value = false;
        }

        /// <summary>
        /// 解除ボタンのコマンド
        /// </summary>
        public ReactiveCommand DeleteCommand { get; }

        /// <summary>
        /// 解除ボタンがクリックされたときの処理
        /// </summary>
        private void DeleteAction()
        {
            // With a YesNo box only Yes continues to the deletion.
            if (MessageBox.Show("デバイス登録を解除してもよろしいでしょうか？", applicationName, MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            Logger.Info($"削除処理開始");

            // ユーザ情報を削除する
            if (!DzSetting.DeleteRegisteredDevice())
            {
                Logger.Warning($"解除に失敗しました。");
                MessageBox.Show("解除に失敗しました。", applicationName);
                return;
            }

            // 未登録に変更
            IsDeviceRegistered.Value = false;

            // Only the flag changes, and RegisteredDeviceName still holds the previous name.
            Logger.Info($"削除処理終了");
        }

        /// <summary>
        /// ヘルプのコマンド
        /// </summary>
        public ReactiveCommand BrowseOnlineHelpCommand { get; }

        /// <summary>
        /// ヘルプがクリックされたときの処理
        /// </summary>
        private void BrowseOnlineHelpAction()
        {
            try
            {
                // Starting through the shell opens the URL in the default browser. Failures, such
                // as no registered handler, are caught and reported.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(onlineHelp) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log, while the user sees only a short
                // notice.
                Logger.Error($"ブラウザの起動に失敗しました。 {ex}");
                MessageBox.Show("ブラウザの起動に失敗しました。");
            }
        }
    }
}
