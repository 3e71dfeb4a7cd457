/*
 * Wraps one captured frame; disposing the result disposes its bitmap, so the bitmap must not be
 * used afterwards.
 */
using System;
using System.Drawing;

namespace Milelix.Auth.BelteVex.FaceDetection
{
    /// <summary>
    /// カメラから取得した 1 フレーム。呼び出し元が破棄する
    /// </summary>
    public class CaptureResult : IDisposable
    {
        public Bitmap Bitmap { get; }

        public CaptureResult(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public void Dispose() => Bitmap.Dispose();
    }
}
