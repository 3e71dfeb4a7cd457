/*
 * Runs a background loop that opens the chosen webcam on demand, grabs its latest frame, runs pose
 * estimation on it and turns the per-frame present and peeping flags into leaving and peeping
 * events once each state has lasted long enough. Callers steer the camera only through state kept
 * under one lock. StartCameraDevice requests the camera and StopCameraDevice cancels the request
 * and closes it. The pause methods close it until a deadline, after which the loop reopens it.
 * Repeated open failures cancel the request and raise RetryErrorEvent.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using Milelix.Auth.BelteVex.Common.Logger;
using Milelix.Auth.BelteVex.FaceDetection.PoseNet;

namespace Milelix.Auth.BelteVex.FaceDetection
{
    /// <summary>
    /// カメラの映像から不在と覗き見を検出する
    /// </summary>
    public class FaceDetectionLogic : IDisposable
    {
        /// <summary>
        /// 不在と判定するまでの時間（秒）
        /// </summary>
        public static double leave_time_threshold = 10;

        /// <summary>
        /// 覗き見と判定するまでの時間（秒）
        /// </summary>
        public static double peep_time_threshold = 3;

        /// <summary>
        /// 警告ダイアログを閉じてから覗き見を検出しない時間
        /// </summary>
        internal static readonly TimeSpan PeepingPauseSpan = TimeSpan.FromSeconds(60);

        /// <summary>
        /// 一時停止したカメラを再開するまでの時間
        /// </summary>
        private static readonly TimeSpan CameraPauseSpan = TimeSpan.FromMinutes(5);

        /// <summary>
        /// RetryErrorEvent を発生させる連続の起動失敗回数
        /// </summary>
        private const int MaxOpenFailureCount = 3;

        private const int DetectionIntervalMilliseconds = 500;

        public event Action<object> LeavingDetectionEvent;
        public event Action<object> PeepingDetectionEvent;
        public event Action<object> RetryErrorEvent;

        /// <summary>
        /// Guards the camera request, failure counter, pause deadlines and judging state, which the
        /// loop thread and caller threads both touch.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Volatile so the loop thread sees the write made by Dispose.
        /// </summary>
        private volatile bool disposed = false;
        private PoseNetLogic poseNetLogic;
        private string cameraDeviceName;
        private bool cameraRequested = false;
        /// <summary>
        /// Set by StartCameraDevice to 3 with retry or 1 without; with 1, the first failed open
        /// gives up at once.
        /// </summary>
        private int maxOpenFailureCount;
        private int openFailureCount;
        private DateTimeOffset cameraPausedUntil = DateTimeOffset.MinValue;
        private DateTimeOffset peepingPausedUntil = DateTimeOffset.MinValue;
        private DateTimeOffset? absentSince;
        private DateTimeOffset? peepingSince;
        /// <summary>
        /// Cleared by a present frame or a camera open, which lets the next absence raise the event
        /// again.
        /// </summary>
        private bool leavingRaised;
        private bool peepingRaised;

        /// <summary>
        /// 最初のカメラデバイス名。カメラが無ければ null
        /// </summary>
        public static string DefaultCameraDeviceName() => WebCamera.ListCaptureDevices().FirstOrDefault();

        public void SetCameraDevice(string name)
        {
            lock (lockObject)
            {
                cameraDeviceName = name;
            }
        }

        public bool IsCameraDeviceSet() => !string.IsNullOrEmpty(cameraDeviceName);

        public bool IsCameraDeviceOpened() => WebCamera.IsOpened();

        /// <summary>
        /// 検出処理でカメラを開く。retry が true なら失敗しても数回開き直す
        /// </summary>
        public void StartCameraDevice(bool retry)
        {
            lock (lockObject)
            {
                cameraRequested = true;
                maxOpenFailureCount = retry ? MaxOpenFailureCount : 1;
                openFailureCount = 0;
            }
        }

        public void StopCameraDevice(string reason)
        {
            lock (lockObject)
            {
                // With the request cleared, the loop returns early on its next pass instead of
                // reopening the camera.
                cameraRequested = false;
                if (WebCamera.IsOpened())
                {
                    WebCamera.StopCapture();
                    Logger.Info($"カメラデバイス停止 ({reason})");
                }
            }
        }

        /// <summary>
        /// 検出処理を Dispose までスレッドプールで繰り返す
        /// </summary>
        public void StartFaceDetection()
        {
            // Each call starts its own loop; disposed is checked before each wait, so one more
            // pass can still run after Dispose.
            Task.Run(() =>
            {
                while (!disposed)
                {
                    Task.Delay(DetectionIntervalMilliseconds).Wait();
                    try
                    {
                        DetectOnce();
                    }
                    catch (Exception e)
                    {
                        Logger.Error($"顔検出処理でエラーが発生しました ({e})");
                    }
                }
            });
        }

        private void DetectOnce()
        {
            bool opened;
            bool giveUp = false;
            lock (lockObject)
            {
                // Nothing happens while no camera is requested or during a pause; the request
                // survives a pause, so the camera is reopened here once the deadline passes.
                if (!cameraRequested || DateTimeOffset.Now < cameraPausedUntil)
                {
                    return;
                }
                opened = WebCamera.IsOpened() || OpenCamera();
                // Example with retry: opens fail on three passes in a row, and on the third the
                // count reaches the limit of 3, which clears the request and gives up. A
                // successful open resets the count in OpenCamera.
                if (!opened && ++openFailureCount >= maxOpenFailureCount)
                {
                    cameraRequested = false;
                    giveUp = true;
                }
            }
            if (giveUp)
            {
                RetryErrorEvent?.Invoke(this);
            }
            if (!opened)
            {
                return;
            }
            // CaptureOnce returns a clone, which this block disposes after judging; null means no
            // frame has arrived since the camera was opened.
            using (var frame = WebCamera.CaptureOnce())
            {
                if (frame == null)
                {
                    return;
                }
                // モデルは最初に必要になったときに読み込む。読み込めなければカメラを止める
                try
                {
                    // The model is kept for later passes; if creation fails it stays null, so the
                    // next start request tries again.
                    poseNetLogic ??= new PoseNetLogic();
                }
                catch (Exception e)
                {
                    Logger.Error($"顔検出モデルを読み込めません ({e.Message})");
                    StopCameraDevice("顔検出モデルなし");
                    return;
                }
                var (present, peeping) = poseNetLogic.ExecPose(frame.Bitmap);
                Judge(present, peeping, DateTimeOffset.Now);
            }
        }

        /// <summary>
        /// Runs under the caller's lock and reports failure as false after logging, including when
        /// the configured name is not in the current device list. On success it resets the failure
        /// count and all judging state, so times measured before a pause or stop do not carry over.
        /// </summary>
        private bool OpenCamera()
        {
            try
            {
                var index = Array.IndexOf(WebCamera.ListCaptureDevices(), cameraDeviceName);
                if (index < 0)
                {
                    throw new InvalidOperationException($"カメラデバイスが見つかりません ({cameraDeviceName})");
                }
                WebCamera.StartCapture(index, 0);
            }
            catch (Exception e)
            {
                Logger.Warning($"カメラデバイスの起動に失敗しました ({e.Message})");
                return false;
            }
            openFailureCount = 0;
            absentSince = null;
            peepingSince = null;
            leavingRaised = false;
            peepingRaised = false;
            Logger.Info($"カメラデバイス起動 ({cameraDeviceName})");
            return true;
        }

        /// <summary>
        /// 1 フレームの判定結果から、不在と覗き見の継続時間を測ってイベントを発生させる
        /// </summary>
        internal void Judge(bool present, bool peeping, DateTimeOffset now)
        {
            bool leaving;
            bool peeped;
            lock (lockObject)
            {
                // 不在が続いている間は 1 回だけ通知する
                absentSince = present ? null : absentSince ?? now;
                // Example with a 10 s threshold and absence from time t: a frame at t+9.5 gives
                // nothing, and the frame at t+10 raises the event. leavingRaised then blocks
                // repeats until a present frame clears both fields.
                leaving = !present && !leavingRaised && now - absentSince >= TimeSpan.FromSeconds(leave_time_threshold);
                leavingRaised = !present && (leavingRaised || leaving);

                // 一時停止中の覗き見は数えない
                peeping = peeping && now >= peepingPausedUntil;
                peepingSince = peeping ? peepingSince ?? now : null;
                // Example with a 3 s threshold: peeping from t gives nothing at t+2.5 and one
                // event at t+3; any non-peeping frame clears both peeping fields.
                peeped = peeping && !peepingRaised && now - peepingSince >= TimeSpan.FromSeconds(peep_time_threshold);
                peepingRaised = peeping && (peepingRaised || peeped);
            }
            // イベントの処理がカメラを止めるため、先に画像を保存する
            if (leaving)
            {
                SaveCaptureImage(CaptureSaveTrigger.Away);
                LeavingDetectionEvent?.Invoke(this);
            }
            if (peeped)
            {
                SaveCaptureImage(CaptureSaveTrigger.Peeping);
                PeepingDetectionEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Judge ignores peeping for 60 seconds counted from this call.
        /// </summary>
        public void PausePeepingDetectionEvent()
        {
            lock (lockObject)
            {
                peepingPausedUntil = DateTimeOffset.Now + PeepingPauseSpan;
            }
        }

        /// <summary>
        /// スマートフォンからの要求でカメラを一時停止する。停止できなければスマートフォンに返すエラー
        /// </summary>
        public string PauseCameraDeviceForSmartphone() => PauseCameraDevice("スマートフォンからの要求");

        /// <summary>
        /// カメラ設定ツールがカメラを開けるように一時停止する
        /// </summary>
        public void PauseCameraDeviceForCameraSetting() => PauseCameraDevice("カメラ設定");

        public void PauseCameraDeviceForTaskTray() => PauseCameraDevice("タスクトレイ");

        /// <summary>
        /// Returns a message when no camera is requested. Otherwise it closes the camera and sets
        /// the deadline five minutes ahead, leaving the request set so that DetectOnce reopens the
        /// camera afterwards; null means success.
        /// </summary>
        private string PauseCameraDevice(string reason)
        {
            lock (lockObject)
            {
                if (!cameraRequested)
                {
                    return "カメラデバイスが起動していません";
                }
                cameraPausedUntil = DateTimeOffset.Now + CameraPauseSpan;
                WebCamera.StopCapture();
            }
            Logger.Info($"カメラデバイスを {CameraPauseSpan.TotalMinutes} 分間停止します ({reason})");
            return null;
        }

        /// <summary>
        /// 最新のフレームを C:\BelteVex\ に保存する
        /// </summary>
        public void SaveCaptureImage(CaptureSaveTrigger trigger)
        {
            // Saves the newest frame the camera holds, which can be newer than the one judged; two
            // saves with the same trigger within one second share a path.
            using (var frame = WebCamera.CaptureOnce())
            {
                if (frame == null)
                {
                    Logger.Warning($"保存するキャプチャ画像がありません ({trigger})");
                    return;
                }
                var path = $@"C:\BelteVex\{DateTime.Now:yyyyMMddHHmmss}_{trigger}.png";
                frame.Bitmap.Save(path, ImageFormat.Png);
                Logger.Info($"キャプチャ画像を保存しました ({path})");
            }
        }

        public void Dispose()
        {
            // Setting the flag first ends the loop; the camera is then closed and its request
            // cleared.
            disposed = true;
            StopCameraDevice("顔検出処理終了");
        }
    }
}
