/*
 * Serves a WPF camera settings window by loading saved settings, listing the capture devices,
 * preselecting the one whose name matches the saved name, and starting a background loop that
 * polls the open camera every 100 ms and publishes a resized frame to BmpImage. Changing
 * SelectedDevice starts or stops capture, and the "not used" entry carries index -1. OK reloads
 * the settings file, replaces only the camera name with the current selection, saves and closes
 * the window. Cancel and window closing only stop the loop and capture. cameraLockObject
 * serializes start, stop and frame capture, because cameraDeviceOpened is shared between the UI
 * thread and the loop.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Milelix.Auth.BelteVex.Common.DzSetting;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.FaceDetection;
using Milelix.Auth.BelteVex.FaceDetection.PoseNet;
using Reactive.Bindings;

namespace Milelix.Auth.BelteVex.CameraSetting.ViewModels
{
    //--------------------------------------------------
    /// <summary>
    /// メイン ビューモデル クラスです。
    /// </summary>
    //--------------------------------------------------
    public class MainViewModel
    {
        //--------------------------------------------------
        // 定数

        /// <summary> 初期設定モードのコマンドライン オプション </summary>
        private const string InitialSettingCommandLineOption = "--initial-setting";

        //--------------------------------------------------
        // プロパティ

        /// <summary> OK ボタン コマンド </summary>
        public ReactiveCommand OkButtonCommand { get; set; }

        /// <summary> キャンセル ボタン コマンド </summary>
        public ReactiveCommand CancelButtonCommand { get; set; }

        /// <summary> ウィンドウ クローズ コマンド </summary>
        public ReactiveCommand WindowClosingCommand { get; set; }

        /// <summary>
        /// Holds the detected devices in enumeration order, possibly preceded by the "not used"
        /// entry at position 0; filled only by InitializeWebCamera.
        /// </summary>
        public ReactiveCollection<WebCameraDevice> WebCameraDevices { get; set; } = new ReactiveCollection<WebCameraDevice>();

        /// <summary>
        /// Current combo box selection; once InitializeWebCamera has attached its handler, each
        /// change starts or stops camera capture.
        /// </summary>
        public ReactiveProperty<WebCameraDevice> SelectedDevice { get; set; } = new ReactiveProperty<WebCameraDevice>();

        /// <summary>
        /// Latest preview frame; the preview loop sets it to null whenever no frame could be
        /// captured.
        /// </summary>
        public ReactiveProperty<ImageSource> BmpImage { get; set; } = new ReactiveProperty<ImageSource>();

        /// <summary> カメラデバイスエラーフラグ。カメラデバイス動作が正常に行われないときに true が設定されます。 </summary>
        public ReactiveProperty<bool> IsCameraDeviceError { get; set; } = new ReactiveProperty<bool>(false);

        //--------------------------------------------------
        // メンバ変数

        /// <summary> カメラデバイスオープン中フラグ </summary>
        private bool cameraDeviceOpened = false;
        
        /// <summary> 画面ロックする時間 </summary>
        private double? lockTimeSpan = null;

        /// <summary> 画面ロックする無人時間 </summary>
        private int? lockNoAuthCount = null;

        /// <summary> 使用カメラデバイス名 </summary>
        private string cameraDeviceName = null;

        /// <summary> 通過判定のしきい値（sec） </summary>
        private double? leaveTimeThreshold = null;

        //--------------------------------------------------
        /// <summary>
        /// MainViewModel クラスの新しいインスタンスを初期化します。
        /// </summary>
        //--------------------------------------------------
        public MainViewModel()
        {
            // WithSubscribe runs the given method on each Execute, so OK saves and closes, Cancel
            // only closes, and window closing only releases the camera without saving.
            this.OkButtonCommand = new ReactiveCommand().WithSubscribe(OkButton);
            this.CancelButtonCommand = new ReactiveCommand().WithSubscribe(CancelButton);
            this.WindowClosingCommand = new ReactiveCommand().WithSubscribe(FinalizeWebCamera);

            // Must run before InitializeWebCamera, because cameraDeviceName from the file decides
            // which device is preselected.
            this.LoadSetting();

            InitializeWebCamera();
        }

        //--------------------------------------------------
        /// <summary>
        /// MainViewModel クラスを破棄します。
        /// </summary>
        //--------------------------------------------------
        ~MainViewModel()
        {
            // Also clears applicationProcessing and stops capture if the instance is collected
            // without the window-closing command having run.
            FinalizeWebCamera();
        }

        //--------------------------------------------------
        /// <summary>
        /// 設定ファイルを読み込みます。
        /// </summary>
        /// <returns> 操作に成功したら true を返します。 </returns>
        //--------------------------------------------------
        private bool LoadSetting()
        {
            //------------------------------------
            // 設定ファイル読み込み

            var loadData = DzSetting.LoadBeltevexSetting();
            // With no settings data, every field keeps its current value (null on first load) and
            // false is returned; neither caller checks the return value.
            if (loadData == null)
            {
                return false;
            }

            //------------------------------------
            // 使用カメラ

            if (loadData.LockTimeSpan.HasValue)
            {
                // Each field is overwritten only when the file supplies a value, so a missing
                // entry leaves the current field value in place instead of clearing it.
                this.lockTimeSpan = loadData.LockTimeSpan;
            }

            if( loadData.LockNoAuthCount.HasValue)
            {
                this.lockNoAuthCount = loadData.LockNoAuthCount;
            }
            
            if (loadData.CameraDeviceName != null)
            {
                this.cameraDeviceName = loadData.CameraDeviceName;
            }

            if (loadData.LeaveTimeThreshold.HasValue)
            {
                this.leaveTimeThreshold = loadData.LeaveTimeThreshold;
            }

            // Logs the effective values after the merge, including ones that were not in the file.
            Logger.Info( string.Format(
                "設定ファイルの読み込み完了 (LockTimeSpan: {0}, LockNoAuthCount: {1}, CameraDeviceName: {2}, LeaveTimeThreshold: {3})",
                this.lockTimeSpan, this.lockNoAuthCount, this.cameraDeviceName, this.leaveTimeThreshold) );

            return true;
        }

        //--------------------------------------------------
        /// <summary>
        /// 設定ファイルを保存します。
        /// </summary>
        /// <returns> 操作に成功したら true を返します。 </returns>
        //--------------------------------------------------
        private bool SaveSetting()
        {
            // Built entirely from the fields, so any field still null is passed to
            // SaveBeltevexSetting as null.
            var saveData = new BeltevexSettingData();

            //------------------------------------
            // 使用カメラ

            saveData.LockTimeSpan = this.lockTimeSpan;
            saveData.LockNoAuthCount = this.lockNoAuthCount;
            saveData.CameraDeviceName = this.cameraDeviceName;
            saveData.LeaveTimeThreshold = this.leaveTimeThreshold;

            //------------------------------------
            // 設定ファイル保存

            var state = DzSetting.SaveBeltevexSetting(saveData);
            // Only success is logged; on failure the false result is returned without a log entry
            // here.
            if (state)
            {
                Logger.Info(
                    string.Format(
                    "設定ファイルの保存完了 (LockTimeSpan: {0}, LockNoAuthCount: {1}, CameraDeviceName: {2}, LeaveTimeThreshold: {3})",
                    saveData.LockTimeSpan, saveData.LockNoAuthCount, saveData.CameraDeviceName, saveData.LeaveTimeThreshold));
            }

            return state;
        }

        //--------------------------------------------------
        /// <summary>
        /// WEB カメラを初期化する
        /// </summary>
        //--------------------------------------------------
        private void InitializeWebCamera()
        {
            // Starts from an empty list so the entries always mirror the current device
            // enumeration.
            this.WebCameraDevices.Clear();

            var devices = WebCamera.ListCaptureDevices();

            // The loop position i becomes the device index later passed to WebCamera.StartCapture,
            // e.g. devices {"A", "B"} give indices 0 and 1.
            for (var i = 0; i < devices.Length; i++)
            {
                var device = new WebCameraDevice(i, devices[i]);

                this.WebCameraDevices.Add(device);

                // Exact string match against the saved name; if two devices share that name the
                // later one wins, and a null saved name matches no named device.
                if (device.Name == this.cameraDeviceName)
                {
                    this.SelectedDevice.Value = device;
                }
            }
            // カメラデバイスの検出に失敗した場合は、未使用を表します。
            var commandLineArgs = Environment.GetCommandLineArgs();
            // A missing argument array counts as not being in initial setting mode.
            var isInitialSettingMode = commandLineArgs?.Contains(InitialSettingCommandLineOption) ?? false;

            // The "not used" entry is offered when no camera was found or outside initial setting
            // mode, e.g. two cameras without the option give three entries with index -1 first,
            // while the same two cameras with the option give only the two cameras.
            if (this.WebCameraDevices.Count == 0 || !isInitialSettingMode)
            {
                var device = new WebCameraDevice(-1, "(使用しない)");    // -1 は使用しない時の index
                this.WebCameraDevices.Insert(0, device);
            }

            // 未選択の場合は 先頭を選択
            if (this.SelectedDevice.Value == null)
            {
                // The list always has at least one entry here, so when the saved name matched
                // nothing the selection becomes the "not used" entry if it was inserted, otherwise
                // the first camera.
                this.SelectedDevice.Value = this.WebCameraDevices.FirstOrDefault();
            }

            // コンボボックスの選択アイテム変更をリスンする
            this.SelectedDevice.PropertyChanged += (sender, args) =>
            {
                // No camera is expected for a null or negative index, so capture is stopped and
                // the error flag is cleared rather than set.
                if (this.SelectedDevice.Value == null || this.SelectedDevice.Value.Index < 0)
                {
                    WebCameraStopCapture();
                    this.IsCameraDeviceError.Value = false;
                }
                else
                {
                    // Opens the chosen device with the default caps value of 0; a false result
                    // raises IsCameraDeviceError.
                    var ret = WebCameraStartCapture(this.SelectedDevice.Value.Index);
                    this.IsCameraDeviceError.Value = ret == false;  // 呼び出しに失敗したらエラーフラグ（カメラプレビュー停止）
                }
            };

            // カメラプレビューを開始する
            StartCameraPreview();
        }

        //--------------------------------------------------
        /// <summary>
        /// WEB カメラを開く
        /// </summary>
        /// <param name="index"> カメラデバイス番号 </param>
        /// <param name="caps"> 取得キャプチャ画像サイズ </param>
        /// <returns> 操作に成功したら true を返します。 </returns>
        //--------------------------------------------------
        private bool WebCameraStartCapture( int index = 0, int caps = 0 )
        {
            // Holding the lock keeps the preview loop from calling CaptureOnce while the device is
            // being opened.
            lock (cameraLockObject)
            {
                try
                {
                    WebCamera.StartCapture( index, caps );

                    // Set only after StartCapture returned without throwing, so the preview loop
                    // never captures from a device whose start failed.
                    this.cameraDeviceOpened = true;

                    return true;
                }
                catch (Exception ex)
                {
                    // A failed start is only logged, unlike a failed stop; the caller reports it
                    // through IsCameraDeviceError.
                    this.cameraDeviceOpened = false;

                    Logger.Error(string.Format("カメラデバイス起動時にエラーが発生しました : {0}", ex));

                    return false;
                }
            }
        }

        //--------------------------------------------------
        /// <summary>
        /// WEB カメラを閉じる
        /// </summary>
        /// <returns> 操作に成功したら true を返します。 </returns>
        //--------------------------------------------------
        private bool WebCameraStopCapture()
        {
            lock (cameraLockObject)
            {
                try
                {
                    // Shares the lock with the preview loop so a frame capture cannot overlap the
                    // close.
                    WebCamera.StopCapture();

                    // Clearing the flag makes the preview loop skip capturing and show no image
                    // from its next pass on.
                    this.cameraDeviceOpened = false;

                    return true;

                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("カメラデバイス停止時にエラーが発生しました : {0}", ex));

                    // On failure cameraDeviceOpened keeps its previous value, so the loop may keep
                    // trying to capture from the device.
                    MessageBox.Show(string.Format("カメラデバイス停止時にエラーが発生しました\r\n\r\n{0}", ex));

                    return false;
                }
            }
        }

        //--------------------------------------------------
        /// <summary>
        /// カメラプレビューを開始する
        /// </summary>
        //--------------------------------------------------
        private void StartCameraPreview()
        {
            // The task is not kept; it ends only when applicationProcessing turns false.
            System.Threading.Tasks.Task.Run(
                () =>
                {
                    // Checked once per pass, so after FinalizeWebCamera the loop still finishes
                    // the pass it is in before leaving.
                    while (applicationProcessing)
                    {
                        // 0.1 秒間隔でキャプチャ画像を取得する
                        System.Threading.Tasks.Task.Delay(100).Wait();

                        // Stays null when the device is closed or not opened, which the next step
                        // treats like a capture error.
                        CaptureResult result = null;

                        lock (cameraLockObject)
                        {
                            // Both the local flag and the device state must agree before a frame
                            // is taken.
                            if (this.cameraDeviceOpened && WebCamera.IsOpened())
                            {
                                // WEB カメラからキャプチャ画像を取得する
                                result = WebCamera.CaptureOnce();
                            }
                        }

                        // Clearing the image means the preview shows nothing while no camera is
                        // selected or capture fails.
                        if (result == null)
                        {
                            // キャプチャエラー発生時
                            this.BmpImage.Value = null;
                            // Skips resizing and the dispatcher call for this pass and tries again
                            // after the next 100 ms delay.
                            continue;
                        }

                        // 説明 : Task.Run() でスレッド処理しているためループ内でリソース解放を行う
                        using (result)
                        using (var resizedBitmap = PoseNetLogic.ResizeBitmap(result.Bitmap, Parameters.WIDTH, Parameters.HEIGHT))
                        {
                            // Invoke waits for the UI thread, so the bitmap is converted before
                            // the using blocks dispose resizedBitmap and the capture result.
                            Application.Current.Dispatcher.Invoke(
                                () =>
                                {
                                    // The WPF image source is created on the UI thread, the thread
                                    // that owns the bound view.
                                    this.BmpImage.Value = resizedBitmap.ToBitmapSource();
                                });
                        }
                    }

                    return;
                });
        }

        //--------------------------------------------------
        /// <summary>
        /// カメラを終了する
        /// </summary>
        //--------------------------------------------------
        private void FinalizeWebCamera()
        {
            // Cleared before stopping capture so the loop stops asking for frames.
            this.applicationProcessing = false;

            WebCameraStopCapture();
        }

        //--------------------------------------------------
        /// <summary>
        /// キャプチャ画像を取得するためのロックオブジェクト
        /// </summary>
        //--------------------------------------------------
        private readonly object cameraLockObject = new object();

        /// <summary>
        /// アプリケーション処理継続フラグ
        /// </summary>
        private bool applicationProcessing = true;

        //--------------------------------------------------
        // メンバ関数

        //--------------------------------------------------
        /// <summary> OK ボタンの押下イベント </summary>
        //--------------------------------------------------
        private void OkButton()
        {
            // 更新前の設定読み込み
            LoadSetting();

            // Only a real camera (index 0 or more) is stored by name; choosing "not used" stores
            // null.
            this.cameraDeviceName = (this.SelectedDevice.Value != null && this.SelectedDevice.Value.Index >= 0)
                ? this.SelectedDevice.Value.Name : null;

            // LoadSetting ran just before, so the other settings are saved with the file's current
            // values rather than the values read at startup.
            SaveSetting();

            CloseWindow();
        }

        //--------------------------------------------------
        /// <summary> キャンセル ボタンの押下イベント </summary>
        //--------------------------------------------------
        private void CancelButton()
        {
            CloseWindow();
        }

        private void CloseWindow()
        {
            // Releases the camera before the window goes away, so closing never leaves capture
            // running.
            FinalizeWebCamera();

            // メインウィンドウを閉じる
            foreach (Window window in Application.Current.Windows)
            {
                // Only windows that currently have focus are closed.
                if (window.IsActive)
                {
                    window.Close();
                }
            }
        }

        //--------------------------------------------------
        // クラス

        //--------------------------------------------------
        /// <summary>
        /// WEB カメラ デバイス クラスです。
        /// </summary>
        //--------------------------------------------------
        public class WebCameraDevice
        {
            //--------------------------------------------------
            // プロパティ

            public int Index { get; }

            /// <summary>
            /// Compared with the saved camera name to preselect a device, and stored as that name
            /// when OK is pressed.
            /// </summary>
            public string Name { get; }

            //--------------------------------------------------
            // メンバ関数

            //--------------------------------------------------
            /// <summary>
            /// CameraDevice クラスの新しいインスタンスを初期化します。
            /// </summary>
            /// <param name="index"> インデックス </param>
            /// <param name="name"> 名前 </param>
            //--------------------------------------------------
            public WebCameraDevice(int index, string name)
            {
                this.Index = index;
                this.Name = name;
            }

            //--------------------------------------------------
            /// <summary>
            /// この Object を表す文字列を取得します。
            /// </summary>
            /// <returns>
            /// この Object の文字列表現
            /// </returns>
            //--------------------------------------------------
            public override string ToString()
            {
                // Returning the name lets a list bound without an item template show the device
                // name as its text.
                return this.Name;
            }
        }
    }
}
