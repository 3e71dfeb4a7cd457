/*
 * Keeps a Windows workstation locked unless a paired smartphone keeps confirming the user over
 * Bluetooth LE and face detection keeps seeing the user. One shared MainLogic instance loads the
 * license and settings when it is built, and hooks the main window so it gets session lock and
 * unlock messages. On unlock, Start begins monitoring only if the flag file exists and the
 * registered device loads. It then runs three polling loops: a settings-file watch, auth-status
 * requests and a response timeout, each running while the shared processing flag is true. Stop
 * clears that flag under the lock, can lock the screen, stops the watcher and camera, and deletes
 * the flag file.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Milelix.Auth.BelteVex.BluetoothLE;
using Milelix.Auth.BelteVex.Common.DzSetting;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.FaceDetection;
using Milelix.Auth.BelteVex.Views;
using System.Windows.Interop;

namespace Milelix.Auth.BelteVex.Logics
{
    /// <summary>
    /// State shown by the tray: Idle when not monitoring, Processing when monitoring without an
    /// open camera, ProcessingWithCamera when the camera is also open.
    /// </summary>
    public enum BelteVexStatus
    {
        Idle,
        Processing,
        ProcessingWithCamera
    }

    public class MainLogic
    {
        /// <summary>
        /// Created eagerly as the only instance; the static WndProc reaches all monitoring state
        /// through it.
        /// </summary>
        public static MainLogic GetInstance { get; } = new MainLogic();

        private const int NOTIFY_FOR_THIS_SESSION = 0;
        /// <summary>
        /// The message id and wParam codes that WndProc matches; NOTIFY_FOR_THIS_SESSION limits the
        /// registration to the current session.
        /// </summary>
        private const int WM_WTSSESSION_CHANGE = 0x02b1;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;
        private const string exePairing = "Milelix.Auth.BelteVex.Pairing.exe";
        private const string exeAccountSetting = "Milelix.Auth.BelteVex.AccountSetting.exe";
        private const string exeCameraSetting = "Milelix.Auth.BelteVex.CameraSetting.exe";
        private const string exeLicenseUpdater = "Milelix.Auth.BelteVex.LicenseUpdater.exe";
        /// <summary>
        /// Start returns early unless this file exists, and Stop deletes it, so monitoring after a
        /// later unlock needs the file to be created again.
        /// </summary>
        private const string flagFile = @"C:\BelteVex\autologin.lck";
        private const string ivFilePath = @"C:\BelteVex\InitializationVector.dat";
        private const string onlineHelp = "https://help.example/BelteVex/faq.html";
        private const string exeReportLogs = "Milelix.Auth.BelteVex.Report.exe";
        /// <summary>
        /// Shortest gap between two auth-status requests to the same Bluetooth address in the auth
        /// loop.
        /// </summary>
        private readonly TimeSpan RequestAuthStateInterval = TimeSpan.FromSeconds(15);

        #region WindowsAPI
        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("Wtsapi32.dll")]
        private static extern bool WTSRegisterSessionNotification(
            IntPtr hWnd,
            int dwFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();
        #endregion

        // for Checking Settings
        private DateTimeOffset beltevexSettingTimestamp = DateTimeOffset.MinValue;

        // for Processing
        private string cameraDeviceName;
        /// <summary>
        /// Defaults apply until LoadSetting finds values: lockTimeSpan is the longest silence
        /// allowed before locking, lockNoAuthCount the number of failed auth responses in a row
        /// allowed.
        /// </summary>
        private TimeSpan lockTimeSpan = TimeSpan.FromSeconds(BeltevexSettingData.DefaultLockTimeSpan);
        private int lockNoAuthCount = BeltevexSettingData.DefaultLockNoAuthCount;

        private RegisteredDeviceData registeredDevice;
        private DateTimeOffset registeredDeviceTimestamp = DateTimeOffset.MinValue;

        private MainWindow mainWindow;

        /// <summary>
        /// Guards the processing transitions in Start and Stop and the watcher UUID update; the
        /// loops and GetBelteVexStatus read processing without taking it.
        /// </summary>
        private readonly object lockObject = new Object();
        private bool processing = false;
        private AdvertisementWatcher Watcher = null;
        private int noAuthCount = 0;
        /// <summary>
        /// Time of the last auth response, or of the last reset by Start or Stop; the timeout loop
        /// measures silence from this value.
        /// </summary>
        private DateTimeOffset LastReceived = DateTimeOffset.MinValue;

        private FaceDetectionLogic faceDetectionLogic;

        private MainLogic()
        {
            // Load license
            var licenseData = DzSetting.LoadLicense(@"C:\BelteVex\BelteVex.dzlicense");
            if (licenseData?.AppId != null)
            {
                // License setup runs on a pool thread, so its Wait blocks that task and not the
                // constructor.
                Task.Run(() =>
                {
                    LicenseManager.InitLicense(licenseData.AppId).Wait();
                });
            }
            // With no settings file yet, the field defaults plus the default camera name are
            // written out, so later loads find a file.
            if (DzSetting.IsExistBeltevexSetting() == false)
            {
                cameraDeviceName = FaceDetectionLogic.DefaultCameraDeviceName();
                // default setting
                SaveSetting();
            }
            // Built here because LoadSetting dereferences faceDetectionLogic, so it must exist
            // before any Start.
            InitializeFaceDetectionLogic();
            LastReceived = DateTimeOffset.Now;
        }

        /// <summary>
        /// The finalizer stops monitoring without locking the screen.
        /// </summary>
        ~MainLogic()
        {
            Stop(false, "デストラクタが呼び出されました");
        }

        private void InitializeFaceDetectionLogic()
        {
            faceDetectionLogic = new FaceDetectionLogic();
            faceDetectionLogic.StartFaceDetection();
            // A user absent longer than the leave threshold stops monitoring and locks the screen.
            faceDetectionLogic.LeavingDetectionEvent += (_) =>
            {
                Stop(true, $"{FaceDetectionLogic.leave_time_threshold} 秒以上不在のため画面をロックしました");
            };
            faceDetectionLogic.PeepingDetectionEvent += (_) =>
            {
                // The dialog is a WPF window, so its creation is marshalled onto the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Only one warning dialog at a time; further events while it is open are
                    // dropped, and closing it clears the field and pauses peeping detection.
                    if (_confirmDialog != null)
                    {
                        return;
                    }
                    // どんな状態でも警告ダイアログを表示
                    Logger.Info($"{FaceDetectionLogic.peep_time_threshold} 秒以上の覗き見を検知したため、警告ダイアログを表示します");
                    _confirmDialog = new PeepConfirmDialog();
                    _confirmDialog.Closed += (object sender, EventArgs args) =>
                    {
                        _confirmDialog = null;
                        faceDetectionLogic.PausePeepingDetectionEvent();
                    };
                    _confirmDialog.Show();
                });
            };
            faceDetectionLogic.RetryErrorEvent += (_) =>
            {
                // カメラ用連続リトライ時
                Logger.Warning("カメラデバイスが起動できないため、顔検出処理を開始できません。カメラデバイスが利用可能かどうか確認してください。");
                _ = MessageBox.Show("カメラデバイスが起動できないため、顔検出処理を開始できません。\r\nカメラデバイスが利用可能かどうか確認してください。");
            };
        }

        /// <summary>
        /// Returns false and changes nothing when no settings file loads; otherwise only non-null
        /// values overwrite the current ones, and the timestamp is recorded so the watch loop
        /// reloads only after the file changes.
        /// </summary>
        private bool LoadSetting()
        {
            var setting = DzSetting.LoadBeltevexSetting();
            if (setting == null)
            {
                return false;
            }

            beltevexSettingTimestamp = DzSetting.BelteVexSettingTimestamp();

            if (setting.LockTimeSpan != null)
            {
                lockTimeSpan = TimeSpan.FromSeconds((double)setting.LockTimeSpan);
            }
            if (setting.LockNoAuthCount != null)
            {
                lockNoAuthCount = (int)setting.LockNoAuthCount;
            }
            if (setting.LeaveTimeThreshold != null)
            {
                FaceDetectionLogic.leave_time_threshold = (double)setting.LeaveTimeThreshold;
            }
            if (faceDetectionLogic.IsCameraDeviceOpened() == false)
            {
                // only when camera is not open
                cameraDeviceName = setting.CameraDeviceName;
                faceDetectionLogic.SetCameraDevice(cameraDeviceName);
            }

            Logger.Info($"設定ファイルの読み込み完了 (LockTimeSpan: {lockTimeSpan.TotalSeconds}, LockNoAuthCount: {lockNoAuthCount}, CameraDeviceName: {cameraDeviceName}, LeaveTimeThreshold: {FaceDetectionLogic.leave_time_threshold})");
            return true;
        }

        /// <summary>
        /// Writes the current in-memory values, not the file's, and returns whether DzSetting saved
        /// them.
        /// </summary>
        private bool SaveSetting()
        {
            BeltevexSettingData setting = new BeltevexSettingData
            {
                LockTimeSpan = lockTimeSpan.TotalSeconds,
                LockNoAuthCount = lockNoAuthCount,
                CameraDeviceName = cameraDeviceName,
                LeaveTimeThreshold = FaceDetectionLogic.leave_time_threshold
            };

            var rc = DzSetting.SaveBeltevexSetting(setting);
            if (rc)
            {
                Logger.Info($"設定ファイルの保存完了 (LockTimeSpan: {setting.LockTimeSpan}, LockNoAuthCount: {setting.LockNoAuthCount}, CameraDeviceName: {setting.CameraDeviceName}, LeaveTimeThreshold: {setting.LeaveTimeThreshold})");
            }

            return rc;
        }

        /// <summary>
        /// Returns null on success or a message when a value is out of range; the checks do not
        /// stop at the first failure, so the last one wins, e.g. count 0 with leave threshold 40
        /// returns the leave-time message.
        /// </summary>
        private string ChangeSetting(int lockNoAuthCount, int lockTimeSpan, int leaveTimeThreshold)
        {
            string result = null;
            if (lockNoAuthCount < 1 || 10 < lockNoAuthCount)
            {
                // 自動ロック条件の範囲チェック
                result = $"DZ認証失敗した場合の猶予回数が範囲外です ({lockNoAuthCount} 回)";
            }
            if (lockTimeSpan < 15 || 120 < lockTimeSpan)
            {
                // 自動ロック条件の範囲チェック
                result = $"BLE通信できない場合の猶予時間が範囲外です ({lockTimeSpan} 秒)";
            }
            if (leaveTimeThreshold < 1 || 30 < leaveTimeThreshold)
            {
                // 自動ロック条件の範囲チェック
                result = $"ユーザ不在の場合の猶予時間が範囲外です ({leaveTimeThreshold} 秒)";
            }
            if (result != null)
            {
                Logger.Warning(result);
                return result;
            }

            // Values are applied only when all three pass; the grace time is in seconds, so 30
            // becomes a 30-second lock window.
            this.lockTimeSpan = TimeSpan.FromSeconds(lockTimeSpan);
            this.lockNoAuthCount = lockNoAuthCount;
            FaceDetectionLogic.leave_time_threshold = leaveTimeThreshold;

            // update config file
            SaveSetting();
            return null;
        }

        private bool LoadRegisteredDevice()
        {
            // The device and its timestamp are stored even when the load fails, so the watch loop
            // does not retry a bad file until it changes again.
            registeredDevice = DzSetting.LoadRegisteredDevice();
            registeredDeviceTimestamp = DzSetting.RegisteredDeviceTimestamp();

            if (registeredDevice == null ||
                registeredDevice.UserUUID == Guid.Empty ||
                registeredDevice.DistributedUUID == Guid.Empty ||
                registeredDevice.Token == null)
            {
                Logger.Warning("登録済みデバイス設定ファイルの読み込みに失敗しました");
                return false;
            }
            // A running watcher picks up a new distributed UUID at once; new sessions take it from
            // the watcher.
            lock (lockObject)
            {
                if (Watcher != null)
                {
                    Watcher.DistributedUuid = registeredDevice.DistributedUUID;
                }
            }
            Logger.Info("登録済みデバイス設定ファイルの読み込み完了 (DeviceName : " + registeredDevice.DeviceName + ")");
            return true;
        }

        private bool CheckFlagFile()
        {
            return File.Exists(flagFile);
        }

        private void DeleteFlagFile()
        {
            if (File.Exists(flagFile))
            {
                File.Delete(flagFile);
            }
        }

        /// <summary>
        /// Depends on mainWindow, so InitializeWindow must have run before the first lock.
        /// </summary>
        private void ScreenLock(string message)
        {
            LockWorkStation();
            mainWindow.notifyIcon.ShowBalloonTip(message);
        }

        /// <summary>
        /// Call after the window has its Win32 handle, since both the message hook and the session
        /// registration use it.
        /// </summary>
        public void InitializeWindow(MainWindow window)
        {
            mainWindow = window;
            var wih = new WindowInteropHelper(window);
            var windowHandle = wih.Handle;
            var source = HwndSource.FromHwnd(windowHandle);
            source.AddHook(new HwndSourceHook(WndProc));
            WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_THIS_SESSION);
        }

        /// <summary>
        /// Session lock stops monitoring without locking again, and unlock starts it; handled is
        /// never set and zero is returned, so the message still reaches other handlers.
        /// </summary>
        static private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_WTSSESSION_CHANGE)
            {
                switch (wParam.ToInt32())
                {
                    case WTS_SESSION_LOCK:
                        GetInstance.Stop(false, "画面ロックを検知しました");
                        break;
                    case WTS_SESSION_UNLOCK:
                        GetInstance.Start();
                        break;
                }
            }
            return IntPtr.Zero;
        }

        public void Start()
        {
            // Repeated Start calls return early while monitoring runs.
            lock (lockObject)
            {
                if (processing == true)
                {
                    return;
                }

                if (CheckFlagFile() == false)
                {
                    return;
                }

                // processing is set before the device is loaded; the early return below clears it
                // again, so a later Start can begin monitoring once the device file is complete.
                processing = true;

                // The result is ignored: if no settings load, the previous or default values stay
                // in effect.
                _ = LoadSetting();
                if (LoadRegisteredDevice() == false)
                {
                    Logger.Warning("登録済みデバイス情報の取得に失敗、監視処理を開始できません");
                    processing = false;
                    return;
                }

                // The static IV path is set before any GattSession is created.
                GattSession.IvFilePath = ivFilePath;

                // A fresh watcher on each start; queuing keeps advertisements for TryDequeue in
                // the auth loop.
                Watcher = new AdvertisementWatcher();
                Watcher.EnableQueuing = true;
                Watcher.DistributedUuid = registeredDevice.DistributedUUID;
                Watcher.Received += (sender, args) =>
                {
                    // ignored
                };
                Watcher.Start();
                // Counter and silence timer are reset so the first timeout is measured from this
                // start.
                noAuthCount = 0;
                LastReceived = DateTimeOffset.Now;

                Logger.Info($"監視処理開始 (猶予時間 {lockTimeSpan.TotalSeconds} 秒)");

                // Monitoring goes on without face detection when no camera is set.
                if (faceDetectionLogic.IsCameraDeviceSet() == false)
                {
                    Logger.Warning($"カメラデバイス未設定のため、顔検出処理を開始できません");
                }
                else
                {
                    faceDetectionLogic.StartCameraDevice(true);
                }

                StartMainProcess();
            }

        }

        /// <summary>
        /// Each of the three tasks loops while processing is true and ends once Stop clears it.
        /// </summary>
        private void StartMainProcess()
        {
            StartWatchingSettingFiles();
            StartWatchingAuthStatus();
            StartScreenLockProcess();
        }

        /// <summary>
        /// Polls once a second and reloads a file only when its timestamp differs from the one
        /// recorded at the last load.
        /// </summary>
        private void StartWatchingSettingFiles()
        {
            Task.Run(() =>
            {
                while (processing)
                {
                    if (beltevexSettingTimestamp != DzSetting.BelteVexSettingTimestamp())
                    {
                        LoadSetting();
                    }
                    if (registeredDeviceTimestamp != DzSetting.RegisteredDeviceTimestamp())
                    {
                        LoadRegisteredDevice();
                    }
                    Task.Delay(1000).Wait();
                }
            });
        }

        private void StartWatchingAuthStatus()
        {
            // The address is the open session's if there is one, otherwise the dequeued
            // advertiser's, otherwise 0. With a session open, dequeued advertisements are
            // discarded. Requests to one address are spaced by the interval, e.g. sent at t=0,
            // skipped at t=5, sent again at t=15. Only an empty queue waits 200 ms; a throttled
            // item loops at once to drain the queue.
            Task.Run(async () =>
            {
                var lastExecuted = new Dictionary<ulong, DateTimeOffset>();
                GattSession session = null;
                while (processing)
                {
                    bool received = this.Watcher.TryDequeue(out var data);
                    ulong address = session != null ? session.BluetoothAddress : received ? data.BluetoothAddress : 0;
                    if (address == 0 || (lastExecuted.TryGetValue(address, out var last) && DateTimeOffset.Now - last < RequestAuthStateInterval))
                    {
                        if (!received)
                        {
                            await Task.Delay(200);
                        }
                        continue;
                    }
                    // Recorded before sending, so a failed request is throttled too.
                    lastExecuted[address] = DateTimeOffset.Now;

                    if (session == null)
                    {
                        // Created lazily for the first eligible address; the handlers capture the
                        // local session so a response can drop it.
                        session = new GattSession(GattSessionType.WatchingSmartphone, address, Watcher.DistributedUuid, true);
                        session.AuthStatusResponseReceived += (sender, args) =>
                        {
                            // A false result (user UUID mismatch) disposes the session, so the
                            // next advertiser in the queue can be tried.
                            var rc = AuthStatusResponseReceived(sender.BluetoothAddress, args.UserUuid, args.AllowAutoLogin);
                            if (!rc)
                            {
                                session?.Dispose();
                                session = null;
                            }
                        };
                        session.ScreenLockStatusChangeRequestReceived += (sender, args) =>
                        {
                            // The phone may change the three lock limits; the reply carries
                            // ChangeSetting's error message or null.
                            var result = ChangeSetting(args.AuthInvalidLockGraceTime, args.UserUuidInvalidLockGraceTime, args.AwayFromKeyboardLockGraceTime);
                            return (true, result);
                        };
                        session.CameraStatusChangeRequestReceived += (sender, args) =>
                        {
                            var result = faceDetectionLogic.PauseCameraDeviceForSmartphone();
                            return (true, result);
                        };
                    }

                    // send AuthStatusRequest
                    try
                    {
                        // Blocks on the result inside the loop. A non-success write drops the
                        // session, while an exception only logs and keeps it, so the same address
                        // is retried after the interval.
                        var rc = session.SendAuthStatusRequestAsync(registeredDevice.Token).Result;
                        if (rc.ResultType != GattWriteReportResultTypes.Success)
                        {
                            Logger.Warning($"[{address:x12}] 認証状態取得に失敗しました");
                            session?.Dispose();
                            session = null;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Warning($"[{address:x12}] 認証状態取得に失敗しました ({e})");
                    }
                }
                // Runs once the loop exits after Stop.
                session?.Dispose();
                session = null;
            });
        }

        private bool AuthStatusResponseReceived(ulong bluetoothAddress, Guid userUuid, bool allowAutoLogin)
        {
            // An empty UUID counts as a failed auth but still refreshes LastReceived, so the
            // timeout does not also fire; with lockNoAuthCount 3, responses one and two are logged
            // and the third locks.
            if (userUuid == Guid.Empty)
            {
                LastReceived = DateTimeOffset.Now;
                noAuthCount++;

                if (noAuthCount >= lockNoAuthCount)
                {
                    Stop(true, "DZ認証NGのため画面をロックしました");
                }
                else
                {
                    Logger.Info($"DZ認証NG {noAuthCount} 回目");
                }
                return true;
            }

            // A different user leaves both the counter and the silence timer untouched, so a
            // stranger's phone cannot keep the session open.
            if (userUuid != registeredDevice?.UserUUID)
            {
                Logger.Info($"[{bluetoothAddress:x12}] User UUID が一致しません");
                return false;
            }

            noAuthCount = 0;
            LastReceived = DateTimeOffset.Now;
            Logger.Info($"[{bluetoothAddress:x12}] DZ Pass 認証 OK");
            return true;
        }

        private void StartScreenLockProcess()
        {
            // Checks once a second; with a 30-second span, locking happens 30 to 31 seconds after
            // the last response, and Stop clears processing so the loop locks once.
            Task.Run(() =>
            {
                while (processing)
                {
                    Task.Delay(1000).Wait();
                    if (DateTimeOffset.Now - LastReceived < lockTimeSpan)
                    {
                        continue;
                    }
                    Stop(true, $"スマートフォンからの応答が {lockTimeSpan.TotalSeconds} 秒間無かったため画面をロックしました");
                }
            });
        }

        /// <summary>
        /// LastReceived is refreshed even when idle. Teardown runs only once per monitoring run,
        /// and stopFaceDetection disposes face detection whether monitoring was running or not.
        /// </summary>
        public void Stop(bool screenLock, string debugmessage = "", bool stopFaceDetection = false)
        {
            lock (lockObject)
            {
                // 接続状態でロック画面から解除できる場合の対策
                LastReceived = DateTimeOffset.Now;

                if (processing)
                {
                    processing = false;
                    if (screenLock)
                    {
                        ScreenLock(debugmessage);
                    }
                    Watcher?.Stop();
                    faceDetectionLogic.StopCameraDevice("監視処理終了");
                    Logger.Info("監視処理終了" + (string.IsNullOrWhiteSpace(debugmessage) ? "" : " (" + debugmessage + ")"));
                    DeleteFlagFile();
                }
                if (stopFaceDetection)
                {
                    faceDetectionLogic.Dispose();
                }
            }
        }

        /// <summary>
        /// The launcher methods below start helper executables by relative name; a failure is
        /// logged and shown in a message box instead of being thrown.
        /// </summary>
        public void Pairing()
        {
            try
            {
                _ = Process.Start(exePairing);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("起動に失敗しました");
            }
        }

        public void AccountSetting()
        {
            try
            {
                _ = Process.Start(exeAccountSetting);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("起動に失敗しました");
            }
        }

        public void SelectCameraDevice()
        {
            Logger.Info("カメラデバイス選択ダイアログを表示");
            // The camera is paused only while monitoring, so the camera-setting tool can open the
            // device.
            if (processing)
            {
                faceDetectionLogic.PauseCameraDeviceForCameraSetting();
            }
            try
            {
                _ = Process.Start(exeCameraSetting);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("起動に失敗しました");
            }
        }

        public void PauseCameraDevice()
        {
            faceDetectionLogic.PauseCameraDeviceForTaskTray();
        }

        public void BrowseOnlineHelp()
        {
            try
            {
                // Shell execution is needed to open the help page in the default browser.
                _ = Process.Start(new ProcessStartInfo(onlineHelp) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("ブラウザの起動に失敗しました");
            }
        }

        public void Report()
        {
            Logger.Info("バグレポート送信画面を表示");
            try
            {
                _ = Process.Start(exeReportLogs);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("起動に失敗しました");
            }
        }

        public void LicenseUpdater()
        {
            try
            {
                _ = Process.Start(exeLicenseUpdater);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("起動に失敗しました");
            }
        }

        /// <summary>
        /// At most one About window; the Closed handler clears the field so it can be opened again.
        /// </summary>
        private AboutWindow _aboutWindow = null;

        public void ShowAboutWindow()
        {
            if (_aboutWindow != null)
            {
                return;
            }

            _aboutWindow = new AboutWindow();
            _aboutWindow.Closed += (object sender, EventArgs args) =>
            {
                _aboutWindow = null;
            };
            _aboutWindow.Show();
        }

        /// <summary>
        /// Set and cleared only inside the Dispatcher callback, and checked there to keep a single
        /// peeping warning open.
        /// </summary>
        private PeepConfirmDialog _confirmDialog = null;

        public void SaveCaptureImage()
        {
            try
            {
                faceDetectionLogic.SaveCaptureImage(CaptureSaveTrigger.Manual);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                _ = MessageBox.Show("キャプチャ画像の保存に失敗しました");
            }
        }

        //表示用のタスクトレイに紐づけた状態
        public BelteVexStatus GetBelteVexStatus()
        {
            // Read without the lock, so the status can be briefly stale while Start or Stop is
            // running.
            if (processing)
            {
                if (faceDetectionLogic.IsCameraDeviceOpened() == false)
                {
                    return BelteVexStatus.Processing;
                }

                return BelteVexStatus.ProcessingWithCamera;
            }

            return BelteVexStatus.Idle;
        }
    }
}
