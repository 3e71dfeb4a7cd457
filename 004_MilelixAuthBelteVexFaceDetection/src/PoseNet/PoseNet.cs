/*
 * Decodes multi-person pose output from flat model tensors into per-person keypoint scores and
 * coordinates, and replays the results through drawing callbacks. CalcScoresAndCoords feeds the
 * heatmap, offsets and both displacement tensors to decode_multiple_poses. That method collects
 * local-maximum parts with build_part_with_score and takes them in falling score order as roots.
 * It skips roots near an accepted pose, grows each remaining root into a full pose with
 * decode_pose and traverse_to_targ_keypoint, and scores it against the accepted poses. Tensors are
 * read as a grid of (Parameters.HEIGHT / 16 + 1) rows by (Parameters.WIDTH / 16 + 1) columns,
 * channels last, and coordinates are held as (y, x) pairs.
 */
using Milelix.Auth.BelteVex.FaceDetection.PoseNet;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;

namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    public static class PoseNet
    {
        // Utilities about keypoints
        public delegate void LineDelegate(int human_id, int x1, int y1, int x2, int y2);
        /// <summary>
        /// Receives one keypoint of a person with its index among the 17 keypoints, its x and y
        /// truncated to int, and its score.
        /// </summary>
        public delegate void KeypointDelegate(int human_id, int keypoint, int x, int y, float keypoint_score);

        // posenet constants
        const int num_keypoints = 17;
        /// <summary>
        /// Per grid cell the offset tensor holds 34 channels (17 y, then 17 x) and each
        /// displacement tensor holds 32 (16 y, then 16 x).
        /// </summary>
        const int num_edges = 16;

        /// <summary>
        /// Follows one edge from a source keypoint to its target. It snaps the source to the
        /// nearest grid cell, adds that cell's displacement for the edge, and snaps the displaced
        /// point to a cell. It then reads the target's heatmap score there and refines the cell
        /// position with the target's offset. With stride 16, a source at (40, 70) maps to cell (2,
        /// 4), because Math.Round sends 2.5 to the even 2 and 4.375 to 4.
        /// </summary>
        private static (float score, (float, float) targKeypoint) traverse_to_targ_keypoint(int edge_id, (float, float) source_keypoint, int target_keypoint_id,
            float[] scores, float[] offsets, float output_stride, float[] displacements)
        {
            // Converts a pixel coordinate to a grid index clamped to [0, max], so points outside
            // the image read the border cell instead of indexing past the tensors.
            int clip(float num, int max)
            {
                var _item = (int)Math.Round(num / output_stride);
                if (_item > 0)
                {
                    if (_item < max)
                    {
                        return _item;
                    }
                    else
                    {
                        return max;
                    }
                }
                else
                {
                    return 0;
                }
            }

            // Grid size used by all the index arithmetic below; it has to agree with how the
            // model's tensors were flattened or every read lands on the wrong cell.
            var height = Parameters.HEIGHT / 16 + 1;
            var width = Parameters.WIDTH / 16 + 1;

            var source_keypoint_indices = (clip(source_keypoint.Item1, height - 1), clip(source_keypoint.Item2, width - 1));
            // Displacement index is the cell index times 32 channels, plus the edge id for the y
            // part or edge id + 16 for the x part.
            var displaced_point = (source_keypoint.Item1 + displacements[(source_keypoint_indices.Item1 * width + source_keypoint_indices.Item2) * (2 * num_edges) + edge_id],
                source_keypoint.Item2 + displacements[(source_keypoint_indices.Item1 * width + source_keypoint_indices.Item2) * (2 * num_edges) + edge_id + num_edges]);
            var displaced_point_indices = (clip(displaced_point.Item1, height - 1), clip(displaced_point.Item2, width - 1));
            // The score comes from the target keypoint's heatmap channel at the displaced cell,
            // not at the source cell.
            var score = scores[(displaced_point_indices.Item1 * width + displaced_point_indices.Item2) * num_keypoints + target_keypoint_id];
            // Final position is cell index times stride plus the target's sub-cell offset, y from
            // channel k and x from channel k + 17.
            var image_coord = (displaced_point_indices.Item1 * output_stride + offsets[(displaced_point_indices.Item1 * width + displaced_point_indices.Item2) * (2 * num_keypoints) + target_keypoint_id],
                displaced_point_indices.Item2 * output_stride + offsets[(displaced_point_indices.Item1 * width + displaced_point_indices.Item2) * (2 * num_keypoints) + target_keypoint_id + num_keypoints]);
            return (score, image_coord);
        }

        /// <summary>
        /// Grows a pose from one root keypoint. A keypoint is filled only when its source already
        /// has a positive score and it still has score zero, so the root and earlier finds are not
        /// overwritten. The backward pass runs edges last to first, from Item2 to Item1, with
        /// displacements_bwd. The forward pass then runs first to last, from Item1 to Item2, with
        /// displacements_fwd. Keypoints no pass reaches keep score 0 and coordinate (0, 0).
        /// </summary>
        private static (float[] instance_keypoint_scores, (float, float)[] instance_keypoint_coords) decode_pose(float root_score, int root_id, (float, float) root_image_coord,
            float[] scores, float[] offsets, float output_stride, float[] displacements_fwd, float[] displacements_bwd)
        {
            var instance_keypoint_scores = new float[num_keypoints];
            var instance_keypoint_coords = new (float, float)[num_keypoints];

            instance_keypoint_scores[root_id] = root_score;
            instance_keypoint_coords[root_id] = root_image_coord;


            // An edge fires only once its source was set by the root or by an edge visited earlier
            // in this loop, so the visiting order decides how far a pass reaches.
            for (var edge = num_edges - 1; edge >= 0; edge -= 1)
            {
                var parent_child = Constants.PARENT_CHILD_TUPLES[edge];
                var targ_kp_id = parent_child.Item1;
                var source_kp_id = parent_child.Item2;

                if (instance_keypoint_scores[source_kp_id] > 0.0 && instance_keypoint_scores[targ_kp_id] == 0.0)
                {
                    (var score, var coords) = traverse_to_targ_keypoint(edge, instance_keypoint_coords[source_kp_id],
                        targ_kp_id, scores, offsets, output_stride, displacements_bwd);
                    instance_keypoint_scores[targ_kp_id] = score;
                    instance_keypoint_coords[targ_kp_id] = coords;

                }
            }

            // The forward pass can start from keypoints found in the backward pass as well as from
            // the root.
            for (var edge = 0; edge < num_edges; edge += 1)
            {
                var parent_child = Constants.PARENT_CHILD_TUPLES[edge];
                var source_kp_id = parent_child.Item1;
                var targ_kp_id = parent_child.Item2;
                if (instance_keypoint_scores[source_kp_id] > 0.0 && instance_keypoint_scores[targ_kp_id] == 0.0)
                {
                    (var score, var coords) = traverse_to_targ_keypoint(edge, instance_keypoint_coords[source_kp_id],
                        targ_kp_id, scores, offsets, output_stride, displacements_fwd);
                    instance_keypoint_scores[targ_kp_id] = score;
                    instance_keypoint_coords[targ_kp_id] = coords;
                }
            }

            return (instance_keypoint_scores, instance_keypoint_coords);
        }

        /// <summary>
        /// True when point lies within the radius, inclusive, of the same keypoint type in any of
        /// the first pose_count accepted poses. With nms_radius 20, a root 12 px across and 16 px
        /// down gives 144 + 256 = 400 and is rejected.
        /// </summary>
        private static bool within_nms_radius_fast((float, float)[,] pose_coords, int pose_count, int root_id, float squared_nms_radius, (float, float) point)
        {
            for (var ix = 0; ix < pose_count; ix += 1)
            {
                if (Math.Pow(pose_coords[ix, root_id].Item1 - point.Item1, 2) + Math.Pow(pose_coords[ix, root_id].Item2 - point.Item2, 2) <= squared_nms_radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scores a candidate as the sum of its keypoint scores divided by 17, counting only
        /// keypoints not within the radius of the same keypoint in an accepted pose. The first pose
        /// counts every keypoint: 17 keypoints at 0.6 give 0.6, but if 5 of them overlap an earlier
        /// pose the score drops to 12 × 0.6 / 17 ≈ 0.42.
        /// </summary>
        private static float get_instance_score_fast((float, float)[,] exist_pose_coords, int pose_count, float squared_nms_radius, float[] keypoint_scores, (float, float)[] keypoint_coords)
        {
            float not_overlapped_scores = 0.0f;
            if (pose_count > 0)
            {
                for (var keypoint_id = 0; keypoint_id < num_keypoints; keypoint_id += 1)
                {
                    var not_overlapped = true;

                    for (var ix = 0; ix < pose_count; ix += 1)
                    {
                        if (Math.Pow(exist_pose_coords[ix, keypoint_id].Item1 - keypoint_coords[keypoint_id].Item1, 2) + Math.Pow(exist_pose_coords[ix, keypoint_id].Item2 - keypoint_coords[keypoint_id].Item2, 2) <= squared_nms_radius)
                        {
                            not_overlapped = false;
                            break;
                        }
                    }

                    if (not_overlapped)
                    {
                        not_overlapped_scores += keypoint_scores[keypoint_id];
                    }
                }
            }
            else
            {
                not_overlapped_scores = keypoint_scores.Sum();
            }

            // Dividing by all 17 rather than by the number counted lowers the score of poses with
            // missing or overlapped keypoints.
            return not_overlapped_scores / num_keypoints;
        }

        /// <summary>
        /// True when no cell in the square window of the given radius around (hmy, hmx) has a
        /// strictly higher score for this keypoint. The window is clipped at the grid edges and
        /// includes the cell itself. Equal neighbours do not disqualify, so a flat peak can yield
        /// several parts.
        /// </summary>
        private static bool score_is_max_in_local_window(int keypoint_id, float score, int hmy, int hmx, int local_max_radius, float[] scores)
        {
            var height = Parameters.HEIGHT / 16 + 1;
            var width = Parameters.WIDTH / 16 + 1;

            var y_start = Math.Max(hmy - local_max_radius, 0);
            var y_end = Math.Min(hmy + local_max_radius + 1, height);
            var x_start = Math.Max(hmx - local_max_radius, 0);
            var x_end = Math.Min(hmx + local_max_radius + 1, width);

            for (var _y = y_start; _y < y_end; _y += 1)
            {
                for (var _x = x_start; _x < x_end; _x += 1)
                {
                    if (scores[(_y * width + _x) * num_keypoints + keypoint_id] > score)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lists every (score, keypoint, cell) whose heatmap score is at least score_threshold and
        /// is a local maximum for its keypoint, scanning rows, then columns, then keypoints.
        /// </summary>
        private static List<(float score, int keypoint_id, (int, int) hmy_hmx)> build_part_with_score(float score_threshold, int local_max_radius, float[] scores)
        {
            var parts = new List<(float, int, (int, int))>();

            var height = Parameters.HEIGHT / 16 + 1;
            var width = Parameters.WIDTH / 16 + 1;

            for (var hmy = 0; hmy < height; hmy += 1)
            {
                for (var hmx = 0; hmx < width; hmx += 1)
                {
                    for (var keypoint_id = 0; keypoint_id < num_keypoints; keypoint_id += 1)
                    {
                        var score = scores[(hmy * width + hmx) * num_keypoints + keypoint_id];
                        if (score < score_threshold) continue;

                        if (score_is_max_in_local_window(keypoint_id, score, hmy, hmx, local_max_radius, scores))
                        {
                            parts.Add((score, keypoint_id, (hmy, hmx)));
                        }
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// Greedy multi-pose decoding. Parts are visited from highest score down, and each becomes
        /// a root unless an accepted pose already has the same keypoint within nms_radius. Its full
        /// pose is then decoded and kept if its overlap-adjusted score reaches min_pose_score.
        /// Output arrays always have max_pose_detections rows; only the first pose_count are filled
        /// and the rest stay zero.
        /// </summary>
        private static (int pose_count, float[] pose_scores, float[,] keypoint_scores,
            (float, float)[,] keypoint_coords)
            decode_multiple_poses(float[] scores, float[] offsets, float[] displacements_fwd, float[] displacements_bwd, int output_stride, int max_pose_detections = 10, float score_threshold = 0.5f, float nms_radius = 20.0f, float min_pose_score = 0.5f)
        {
            int pose_count = 0;
            var pose_scores = new float[max_pose_detections];
            var pose_keypoint_scores = new float[max_pose_detections, num_keypoints];
            var pose_keypoint_coords = new (float, float)[max_pose_detections, num_keypoints];
            var squared_nms_radius = nms_radius * nms_radius;
            // A radius of 1 means each part must top its 3×3 neighbourhood.
            var scored_parts = build_part_with_score(score_threshold, 1, scores);
            // Descending sort lets stronger roots claim their area first; List.Sort is not stable,
            // so tied parts may come in any order.
            scored_parts.Sort((a, b) => b.Item1.CompareTo(a.Item1));

            var width = Parameters.WIDTH / 16 + 1;

            foreach ((var root_score, var root_id, (var hmy, var hmx)) in scored_parts)
            {
                (var root_image_coord_y, var root_image_coord_x) = (
                    hmy * output_stride + offsets[(hmy * width + hmx) * (2 * num_keypoints) + root_id],
                    hmx * output_stride + offsets[(hmy * width + hmx) * (2 * num_keypoints) + root_id + num_keypoints]);

                // Root position in pixels is the cell times stride plus the root keypoint's
                // offset, the same scheme as traverse_to_targ_keypoint.
                var root_image_coord = (root_image_coord_y, root_image_coord_x);

                // Only the root is checked here; overlap of the candidate's other keypoints is
                // handled by the instance score below.
                if (within_nms_radius_fast(pose_keypoint_coords, pose_count, root_id, squared_nms_radius,
                    root_image_coord))
                {
                    continue;
                }

                (var instance_keypoint_scores, var instance_keypoint_coords) = decode_pose(root_score, root_id,
                    root_image_coord, scores, offsets, output_stride, displacements_fwd, displacements_bwd);

                var instance_score = get_instance_score_fast(pose_keypoint_coords, pose_count, squared_nms_radius,
                    instance_keypoint_scores, instance_keypoint_coords);

                // A min_pose_score of 0 accepts every decoded pose.
                if (min_pose_score == 0.0 || instance_score >= min_pose_score)
                {
                    pose_scores[pose_count] = instance_score;
                    for (var i = 0; i < num_keypoints; i += 1)
                    {
                        pose_keypoint_scores[pose_count, i] = instance_keypoint_scores[i];
                        pose_keypoint_coords[pose_count, i] = instance_keypoint_coords[i];
                    }

                    pose_count += 1;
                }

                // Stops once the fixed-size output arrays are full.
                if (pose_count >= max_pose_detections)
                {
                    break;
                }
            }


            return (pose_count, pose_scores, pose_keypoint_scores, pose_keypoint_coords);
        }

        /// <summary>
        /// Replays poses through the callbacks. For each pose scoring at least min_pose_score, line
        /// is called for every connected keypoint pair whose two scores both reach min_part_score,
        /// then circle for every keypoint reaching it. It walks instance_scores.Length rows, so the
        /// zero rows past pose_count are skipped only while min_pose_score is above 0. Null
        /// callbacks are simply not called.
        /// </summary>
        private static void draw_skel_and_kp(float[] instance_scores, float[,] keypoint_scores, (float, float)[,] keypoint_coords, float min_pose_score = 0.5f, float min_part_score = 0.5f, LineDelegate? line = null, KeypointDelegate? circle = null)
        {
            // 人ごとのスコアの長さ分回す
            for (var ii = 0; ii < instance_scores.Length; ii += 1)
            {
                if (instance_scores[ii] < min_pose_score)
                {
                    continue;
                }

                // 人ごとに接続されたkey pointの組を回して、スコアが閾値以上のものを結線表示する
                foreach (var skel in Constants.CONNECTED_PART_INDICES)
                {
                    (var idx1, var idx2) = skel;
                    if (keypoint_scores[ii, idx1] < min_part_score || keypoint_scores[ii, idx2] < min_part_score)
                    {
                        continue;
                    }

                    if (line != null)
                    {
                        // Coordinates are stored (y, x), so Item2 is passed as x and Item1 as y.
                        line(ii, (int)keypoint_coords[ii, idx1].Item2, (int)keypoint_coords[ii, idx1].Item1, (int)keypoint_coords[ii, idx2].Item2, (int)keypoint_coords[ii, idx2].Item1);
                    }
                }

                // 人ごとにkey pointのスコアの長さ回して、正常に取得できているkey pointをサークルで表示する
                for (var jj = 0; jj < num_keypoints; jj += 1)
                {
                    var s = keypoint_scores[ii, jj];
                    var c = keypoint_coords[ii, jj];
                    if (s < min_part_score)
                    {
                        continue;
                    }

                    if (circle != null)
                    {
                        circle(ii, jj, (int)c.Item2, (int)c.Item1, s);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes one model output with part threshold 0.5 and an NMS radius of 20 px. num_edges
        /// (16) is passed as the output stride, the same 16 used to size the grid. Returns pose
        /// count, per-pose scores, per-keypoint scores and (y, x) coordinates.
        /// </summary>
        public static (int, float[], float[,], (float, float)[,]) CalcScoresAndCoords(OutputData outputData)
            => decode_multiple_poses(outputData.Heatmap, outputData.Offset_2, outputData.Displacement_fwd_2, outputData.Displacement_bwd_2, num_edges, Parameters.max_pose_detections, 0.5f, 20f, Parameters.min_pose_score);


        /// <summary>
        /// Takes the arrays returned by CalcScoresAndCoords; filtering by both minimum scores
        /// happens in draw_skel_and_kp.
        /// </summary>
        public static void DrawKeypoints(float[] pose_scores, float[,] keypoint_scores, (float, float)[,] keypoint_coords, float min_pose_score, float min_part_score, LineDelegate? line = null, KeypointDelegate? circle = null)
            => draw_skel_and_kp(pose_scores, keypoint_scores, keypoint_coords, min_pose_score, min_part_score, line, circle);
    }
}
