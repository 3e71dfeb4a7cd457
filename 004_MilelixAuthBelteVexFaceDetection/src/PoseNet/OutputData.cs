using Microsoft.ML.Data;

namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    /// <summary>
    /// モデルの出力。グリッドのセルごとにチャネルを並べた配列
    /// </summary>
    public class OutputData
    {
        /// <summary>
        /// キーポイントのスコア（セルごとに 17）
        /// </summary>
        [ColumnName("heatmap")]
        public float[] Heatmap { get; set; }

        /// <summary>
        /// キーポイントのオフセット（セルごとに y 17, x 17）
        /// </summary>
        [ColumnName("offset_2")]
        public float[] Offset_2 { get; set; }

        /// <summary>
        /// 親から子への変位（セルごとに y 16, x 16）
        /// </summary>
        [ColumnName("displacement_fwd_2")]
        public float[] Displacement_fwd_2 { get; set; }

        /// <summary>
        /// 子から親への変位（セルごとに y 16, x 16）
        /// </summary>
        [ColumnName("displacement_bwd_2")]
        public float[] Displacement_bwd_2 { get; set; }
    }
}
