namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    /// <summary>
    /// PoseNet の 17 キーポイント（0 鼻, 1 左目, 2 右目, 3 左耳, 4 右耳, 5 左肩, 6 右肩, 7 左肘,
    /// 8 右肘, 9 左手首, 10 右手首, 11 左腰, 12 右腰, 13 左膝, 14 右膝, 15 左足首, 16 右足首）の関係
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// 姿勢の親子関係（親, 子）。並びは変位 (displacement) のチャネルの順
        /// </summary>
        public static readonly (int, int)[] PARENT_CHILD_TUPLES =
        {
            (0, 1), (1, 3), (0, 2), (2, 4), (0, 5), (5, 7), (7, 9), (5, 11),
            (11, 13), (13, 15), (0, 6), (6, 8), (8, 10), (6, 12), (12, 14), (14, 16),
        };

        /// <summary>
        /// 骨格として結線するキーポイントの組
        /// </summary>
        public static readonly (int, int)[] CONNECTED_PART_INDICES =
        {
            (11, 5), (7, 5), (7, 9), (11, 13), (13, 15), (12, 6),
            (8, 6), (8, 10), (12, 14), (14, 16), (5, 6), (11, 12),
        };
    }
}
