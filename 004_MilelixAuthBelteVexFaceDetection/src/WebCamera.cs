/*
 * Keeps at most one open camera as static state. StartCapture closes any previous camera, opens
 * the chosen device through MediaCapture and starts a frame reader; its FrameArrived handler
 * converts each frame to a 32-bit bitmap that replaces the stored latest frame. CaptureOnce hands
 * out clones of that frame, and StopCapture detaches the reader and clears everything. Async WinRT
 * calls run on the thread pool and are waited for, so each public method blocks its caller.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace Milelix.Auth.BelteVex.FaceDetection
{
    /// <summary>
    /// WinRT の MediaCapture で Web カメラの映像を取得する
    /// </summary>
    public static class WebCamera
    {
        private static readonly object lockObject = new object();
        private static MediaCapture mediaCapture;
        private static MediaFrameReader frameReader;
        /// <summary>
        /// Owned here: a replaced or cleared frame is disposed, and callers only ever receive
        /// clones.
        /// </summary>
        private static Bitmap latestFrame;

        /// <summary>
        /// カメラデバイス名の一覧
        /// </summary>
        public static string[] ListCaptureDevices() => FindCaptureDevices().Select(device => device.Name).ToArray();

        private static DeviceInformation[] FindCaptureDevices()
            => Task.Run(async () => await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture)).Result.ToArray();

        /// <summary>
        /// index 番目のカメラを開き、caps 番目の形式でフレームの取得を始める
        /// </summary>
        public static void StartCapture(int index, int caps)
        {
            // Closing first means a failed start leaves no camera open, and IsOpened then reports
            // false.
            StopCapture();
            var device = FindCaptureDevices()[index];
            Task.Run(async () =>
            {
                var capture = new MediaCapture();
                await capture.InitializeAsync(new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = device.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                });
                // First throws when the device has no colour source, and the error surfaces from
                // Wait as an AggregateException.
                var source = capture.FrameSources.Values.First(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
                // An out-of-range format index keeps the device's current format instead of
                // failing.
                if (caps < source.SupportedFormats.Count)
                {
                    await source.SetFormatAsync(source.SupportedFormats[caps]);
                }
                var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
                reader.FrameArrived += FrameArrived;
                await reader.StartAsync();
                // The fields are set only after the reader has started; frames arriving before
                // this are dropped by FrameArrived because the sender is not yet the stored
                // reader.
                lock (lockObject)
                {
                    mediaCapture = capture;
                    frameReader = reader;
                }
            }).Wait();
        }

        public static void StopCapture()
        {
            MediaFrameReader reader;
            MediaCapture capture;
            lock (lockObject)
            {
                reader = frameReader;
                capture = mediaCapture;
                frameReader = null;
                mediaCapture = null;
                latestFrame?.Dispose();
                latestFrame = null;
            }
            // 取得中のフレームを待つことがあるため、ロックの外で停止する
            if (reader != null)
            {
                reader.FrameArrived -= FrameArrived;
                Task.Run(async () => await reader.StopAsync()).Wait();
                reader.Dispose();
            }
            capture?.Dispose();
        }

        public static bool IsOpened()
        {
            lock (lockObject)
            {
                return frameReader != null;
            }
        }

        /// <summary>
        /// 最新のフレームの複製。まだフレームが無ければ null
        /// </summary>
        public static CaptureResult CaptureOnce()
        {
            lock (lockObject)
            {
                // The clone lets FrameArrived dispose the stored frame while the caller still uses
                // its copy.
                return latestFrame == null ? null : new CaptureResult((Bitmap)latestFrame.Clone());
            }
        }

        private static void FrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // A null frame or a frame without a software bitmap is skipped; otherwise the image is
            // converted to BGRA8 with alpha ignored.
            using (var frame = sender.TryAcquireLatestFrame())
            using (var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap == null ? null : SoftwareBitmap.Convert(frame.VideoMediaFrame.SoftwareBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore))
            {
                if (bitmap == null)
                {
                    return;
                }
                // Example: a 640x480 frame needs 4 x 640 x 480 = 1,228,800 bytes. They are copied
                // as one block, which fits because a 32-bit GDI+ bitmap's stride is width times 4.
                var bytes = new byte[4 * bitmap.PixelWidth * bitmap.PixelHeight];
                bitmap.CopyToBuffer(bytes.AsBuffer());
                var result = new Bitmap(bitmap.PixelWidth, bitmap.PixelHeight, PixelFormat.Format32bppRgb);
                var data = result.LockBits(new Rectangle(0, 0, result.Width, result.Height), ImageLockMode.WriteOnly, result.PixelFormat);
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                result.UnlockBits(data);
                lock (lockObject)
                {
                    // 停止後に届いたフレームは捨てる
                    if (sender != frameReader)
                    {
                        result.Dispose();
                        return;
                    }
                    latestFrame?.Dispose();
                    latestFrame = result;
                }
            }
        }
    }
}
