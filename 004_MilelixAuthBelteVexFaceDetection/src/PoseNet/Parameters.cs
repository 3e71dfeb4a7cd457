namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    /// <summary>
    /// モデルの入力サイズと判定のしきい値。しきい値はカメラと利用環境に合わせて調整する値
    /// </summary>
    public static class Parameters
    {
        /// <summary>
        /// モデルに入力する画像の幅（257 ピクセルで 17 セル）
        /// </summary>
        public const int WIDTH = 257;

        /// <summary>
        /// モデルに入力する画像の高さ（193 ピクセルで 13 セル）
        /// </summary>
        public const int HEIGHT = 193;

        /// <summary>
        /// キーポイントを検出したとみなすスコア
        /// </summary>
        public static float min_part_score = 0.5f;

        /// <summary>
        /// 姿勢を検出したとみなすスコア（17 キーポイントの平均）
        /// </summary>
        public static float min_pose_score = 0.15f;

        /// <summary>
        /// 検出する姿勢（人）の最大数
        /// </summary>
        public static int max_pose_detections = 10;

        /// <summary>
        /// 人とみなす 17 キーポイントのスコアの合計
        /// </summary>
        public static float judge_human_threshold = 5.0f;

        /// <summary>
        /// 在席と判定する目の距離比（目の距離 / 画像の幅）
        /// </summary>
        public static float eye_distance_ratio_threshold = 0.04f;

        /// <summary>
        /// 覗き見している人とみなす目の距離比（目の距離 / 画像の幅）
        /// </summary>
        public static float peep_eye_distance_ratio_threshold = 0.02f;
    }
}
