/*
 * Turns a camera frame into presence and peeping flags using the pose model. CalcPose resizes the
 * frame to the model size if needed and packs its pixels into a normalised RGB float array with
 * CreateInputData. It runs the model through MlDotNet and decodes poses with
 * PoseNet.CalcScoresAndCoords. It then counts people by summed keypoint score and measures each
 * pose's eye spacing relative to image width. ExecPose returns only the two flags, while
 * ExecPoseForDebug also builds a text summary and replays keypoints to drawing callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    public class PoseNetLogic
    {
        private readonly MlDotNet _mlDotNet;
        /// <summary>
        /// The file name depends on Parameters.WIDTH and HEIGHT, is resolved relative to the
        /// working directory, and is handed to MlDotNet in the constructor.
        /// </summary>
        private readonly string _modelPath = $"./model-mobilenet_v1_101_{Parameters.WIDTH}x{Parameters.HEIGHT}.onnx";

        public PoseNetLogic()
        {
            _mlDotNet = new MlDotNet(_modelPath);
        }

        /// <summary>
        /// Scales to cover the target and crops the overflow evenly from both sides, keeping aspect
        /// ratio. A 400×200 image into 100×100 uses scale 0.5, is drawn 200×100 at x = -50, and
        /// keeps its middle 100 columns. The caller owns the returned bitmap.
        /// </summary>
        public static Bitmap ResizeBitmap(Bitmap bitmap, int width = Parameters.WIDTH, int height = Parameters.HEIGHT)
        {
            var result = new Bitmap(width, height);
            using (var g = Graphics.FromImage(result))
            {
                float scale_factor = Math.Max((float)width / bitmap.Width, (float)height / bitmap.Height);
                float diff_x = bitmap.Width * scale_factor - width;
                float diff_y = bitmap.Height * scale_factor - height;
                g.DrawImage(bitmap, -diff_x / 2, -diff_y / 2, width + diff_x, height + diff_y);
            }

            return result;
        }

        /// <summary>
        /// Expects a bitmap of exactly Parameters.WIDTH × HEIGHT, which CalcPose ensures. Pixels
        /// are read as 32-bit with bytes in blue, green, red, unused order. They are written as
        /// interleaved R, G, B scaled from 0–255 to -1–1, so 0 becomes -1 and 255 becomes 1.
        /// </summary>
        private float[] CreateInputData(Bitmap image)
        {
            // 画素情報を画像から取得する
            var bd = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            var bytes = new Byte[Math.Abs(bd.Stride) * image.Height];
            var result = new float[Parameters.WIDTH * Parameters.HEIGHT /* ワイド*ハイト */ * 3 /* RGB */];

            // 画像情報をbytesの配列にコピーする
            Marshal.Copy(bd.Scan0, bytes, 0, bytes.Length);

            var index = 0;
            var code = (float)(1.0 / 127.50);
            // 画像情報はRGBA（32bit）で保管されているため4byteごとのスキップを行う
            for (var i = 0; i < bytes.Length; i += 4)
            {
                var blue = bytes[i];
                var red = bytes[i + 2];
                var green = bytes[i + 1];

                result[index] = (red * code) - 1.0f;
                result[index + 1] = (green * code) - 1.0f;
                result[index + 2] = (blue * code) - 1.0f;

                index += 3;
            }

            image.UnlockBits(bd);

            return result;
        }

        /// <summary>
        /// Returns the distance between keypoints 1 and 2 divided by image_width, rounded to three
        /// places. It returns 0 when either eye score is below min_part_score, when keypoint 1 lies
        /// left of keypoint 2, or when ears 3 and 4 are both detected and 3 lies left of 4.
        /// Example: eyes 30 px apart in a 300 px wide image give 0.1.
        /// </summary>
        private float cal_eye_distance_ratio(float[,] use_keypoint_scores, (float, float)[,] use_keypoint_coords, int human_id, int image_width)
        {
            // それぞれのkey pointの座標をわかりやすいように取得する
            var l_eye_pos = use_keypoint_coords[human_id, 1];
            var r_eye_pos = use_keypoint_coords[human_id, 2];

            // 左右の目のスコアが閾値を超えていない場合は処理を飛ばす
            if (use_keypoint_scores[human_id, 1] < Parameters.min_part_score || use_keypoint_scores[human_id, 2] < Parameters.min_part_score)
            {
                return 0;
            }

            // 目の左右の位置が互いに反対の場合は処理を飛ばす
            if (l_eye_pos.Item2 < r_eye_pos.Item2)
            {
                return 0;
            }

            // 耳が検出できていて、左右の位置が互いに反対の場合は処理を飛ばす
            if ((Parameters.min_part_score <= use_keypoint_scores[human_id, 3] && Parameters.min_part_score <= use_keypoint_scores[human_id, 4])
                && use_keypoint_coords[human_id, 3].Item2 < use_keypoint_coords[human_id, 4].Item2)
            {
                return 0;
            }

            var distance = (float)Math.Round(Math.Pow((Math.Pow(l_eye_pos.Item2 - r_eye_pos.Item2, 2) + Math.Pow(l_eye_pos.Item1 - r_eye_pos.Item1, 2)), 0.5) / image_width, 3);
            return distance;
        }

        private (float[] pose_scores, float[,] keypoint_scores, (float, float)[,] keypoint_coords, int now_human_num, bool is_existance, bool is_peep, float[] eye_distance_ratios, int eval_time)
            CalcPose(Bitmap bitmap)
        {
            // Recurses once with a resized copy, which is disposed after the result is computed.
            if (bitmap.Width != Parameters.WIDTH || bitmap.Height != Parameters.HEIGHT)
            {
                using (var input_bitmap = ResizeBitmap(bitmap, Parameters.WIDTH, Parameters.HEIGHT))
                {
                    return CalcPose(input_bitmap);
                }
            }

            // Timing covers model execution and decoding only, not the resize in the outer call.
            var dt = DateTimeOffset.Now;
            var outputData = _mlDotNet.Exec(CreateInputData(bitmap));
            (var pose_count, var pose_scores, var keypoint_scores, var keypoint_coords) = PoseNet.CalcScoresAndCoords(outputData);

            // 一定のスコアの結果以上以外は切り捨てる
            var now_human_num = 0;
            for (var i = 0; i < pose_count; i += 1)
            {
                float score = 0;
                for (var j = 0; j < 17; j += 1)
                {
                    score += keypoint_scores[i, j];
                }

                // A pose counts as a person only if its 17 keypoint scores sum strictly above
                // judge_human_threshold.
                if (score > Parameters.judge_human_threshold)
                {
                    now_human_num++;
                }
            }

            // 左右の目の距離比を測定
            List<float> eye_distance_ratios = new List<float>();
            // Ratios are computed for every decoded pose, including ones not counted as people, so
            // is_peep does not depend on now_human_num.
            for (var i = 0; i < pose_count; i += 1)
            {
                eye_distance_ratios.Add(cal_eye_distance_ratio(keypoint_scores, keypoint_coords, i, Parameters.WIDTH));
            }

            // 推定結果から最も大きい目の距離比を取得（在席判定用）
            float eye_distance_ratio = eye_distance_ratios.Count > 0 ? eye_distance_ratios.Max() : 0.0f;

            // 人がいて、目の距離比が閾値以上の場合に在席と判定する
            bool is_existance = now_human_num > 0 && eye_distance_ratio >= Parameters.eye_distance_ratio_threshold;
            // 目の距離比が覗き判定の閾値以上の人が2人以上いる場合に覗きと判定する
            bool is_peep = eye_distance_ratios.Select(x => x >= Parameters.peep_eye_distance_ratio_threshold ? 1 : 0).Sum() >= 2;

            var elapsedMilliseconds = (int)(DateTimeOffset.Now - dt).TotalMilliseconds;

            return (pose_scores, keypoint_scores, keypoint_coords, now_human_num, is_existance, is_peep, eye_distance_ratios.ToArray(), elapsedMilliseconds);
        }

        /// <summary>
        /// Keeps only the presence and peep flags from CalcPose.
        /// </summary>
        public (bool result, bool is_peep) ExecPose(Bitmap bitmap)
        {
            var (pose_scores, keypoint_scores, keypoint_coords, now_human_num, is_existance, is_peep, eye_distance_ratio, time) = CalcPose(bitmap);
            return (is_existance, is_peep);
        }

        /// <summary>
        /// Callbacks run synchronously before the summary is returned, filtered by the same minimum
        /// scores from Parameters.
        /// </summary>
        public (bool, bool, string) ExecPoseForDebug(Bitmap bitmap, PoseNet.LineDelegate? line = null, PoseNet.KeypointDelegate? circle = null)
        {
            var (pose_scores, keypoint_scores, keypoint_coords, now_human_num, is_existance, is_peep, eye_distance_ratio, time) = CalcPose(bitmap);
            var debug = $"now_existance: {is_existance}, is_peep: {is_peep}, human_num: {now_human_num}, eye_distance_ratio: [{string.Join(",", eye_distance_ratio)}] (実行時間 : {time} ms)";
            PoseNet.DrawKeypoints(pose_scores, keypoint_scores, keypoint_coords, Parameters.min_pose_score,
                Parameters.min_part_score, line, circle);

            return (is_existance, is_peep, debug);
        }
    }
}
