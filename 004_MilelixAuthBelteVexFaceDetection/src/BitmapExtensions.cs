/*
 * Converts a GDI+ bitmap into a frozen WPF bitmap source by locking its pixels as 32-bit ARGB and
 * passing that buffer to BitmapSource.Create.
 */
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DrawingImageLockMode = System.Drawing.Imaging.ImageLockMode;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Milelix.Auth.BelteVex.FaceDetection
{
    public static class BitmapExtensions
    {
        /// <summary>
        /// プレビュー表示用の WPF の画像（Freeze 済みなので別スレッドへ渡せる）
        /// </summary>
        public static BitmapSource ToBitmapSource(this Bitmap bitmap)
        {
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), DrawingImageLockMode.ReadOnly, DrawingPixelFormat.Format32bppArgb);
            try
            {
                // Bgra32 matches the byte order that Format32bppArgb uses in memory, and the
                // buffer size passed is stride times height at a nominal 96 dpi.
                var source = BitmapSource.Create(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Bgra32, null, data.Scan0, data.Stride * bitmap.Height, data.Stride);
                source.Freeze();
                return source;
            }
            finally
            {
                // Unlocking in finally releases the pixel lock even when Create or Freeze throws.
                bitmap.UnlockBits(data);
            }
        }
    }
}
