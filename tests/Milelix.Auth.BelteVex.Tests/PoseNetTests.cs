using Milelix.Auth.BelteVex.FaceDetection.PoseNet;
using Xunit;

namespace Milelix.Auth.BelteVex.Tests
{
    public class PoseNetTests
    {
        private const int Height = Parameters.HEIGHT / 16 + 1;
        private const int Width = Parameters.WIDTH / 16 + 1;

        /// <summary>
        /// A standing person's 17 keypoints, as (row, column) cells, seven columns wide.
        /// </summary>
        private static readonly (int y, int x)[] Layout =
        {
            (3, 3), (2, 4), (2, 2), (3, 5), (3, 1), (5, 5), (5, 1), (7, 6), (7, 0),
            (9, 6), (9, 0), (9, 4), (9, 2), (11, 4), (11, 2), (12, 4), (12, 2),
        };

        private static OutputData Empty() => new OutputData
        {
            Heatmap = new float[Height * Width * 17],
            Offset_2 = new float[Height * Width * 34],
            Displacement_fwd_2 = new float[Height * Width * 32],
            Displacement_bwd_2 = new float[Height * Width * 32],
        };

        private static int Cell(int keypoint, int column) => Layout[keypoint].y * Width + Layout[keypoint].x + column;

        /// <summary>
        /// Places a person through heatmap peaks and offsets, with displacements along the pose
        /// chain, and returns where each keypoint should come back.
        /// </summary>
        private static (float, float)[] AddPerson(OutputData output, int column, float score)
        {
            var coords = new (float, float)[17];
            for (var k = 0; k < 17; k++)
            {
                var cell = Cell(k, column);
                output.Heatmap[cell * 17 + k] = score;
                output.Offset_2[cell * 34 + k] = k % 5;
                output.Offset_2[cell * 34 + k + 17] = -(k % 3);
                coords[k] = (Layout[k].y * 16 + k % 5, (Layout[k].x + column) * 16 - k % 3);
            }
            for (var edge = 0; edge < 16; edge++)
            {
                var (parent, child) = Constants.PARENT_CHILD_TUPLES[edge];
                output.Displacement_fwd_2[Cell(parent, column) * 32 + edge] = coords[child].Item1 - coords[parent].Item1;
                output.Displacement_fwd_2[Cell(parent, column) * 32 + edge + 16] = coords[child].Item2 - coords[parent].Item2;
                output.Displacement_bwd_2[Cell(child, column) * 32 + edge] = coords[parent].Item1 - coords[child].Item1;
                output.Displacement_bwd_2[Cell(child, column) * 32 + edge + 16] = coords[parent].Item2 - coords[child].Item2;
            }
            return coords;
        }

        [Fact]
        public void OnePersonsKeypointsComeBackAtTheirCoordinates()
        {
            var output = Empty();
            var expected = AddPerson(output, 0, 0.9f);

            var (count, poseScores, keypointScores, keypointCoords) = PoseNet.CalcScoresAndCoords(output);

            Assert.Equal(1, count);
            Assert.Equal(0.9f, poseScores[0], 3);
            for (var k = 0; k < 17; k++)
            {
                Assert.Equal(0.9f, keypointScores[0, k]);
                Assert.Equal(expected[k], keypointCoords[0, k]);
            }
        }

        [Fact]
        public void TwoPeopleApartGiveTwoPoses()
        {
            var output = Empty();
            var first = AddPerson(output, 0, 0.9f);
            var second = AddPerson(output, 9, 0.8f);

            var (count, _, _, keypointCoords) = PoseNet.CalcScoresAndCoords(output);

            Assert.Equal(2, count);
            Assert.Equal(first[0], keypointCoords[0, 0]);
            Assert.Equal(second[0], keypointCoords[1, 0]);
        }

        [Fact]
        public void PeakWithinTheNmsRadiusGivesNoSecondPose()
        {
            var output = Empty();
            var person = AddPerson(output, 0, 0.9f);
            // A weaker nose peak two cells to the right, pulled back to 12 pixels from the first.
            var cell = Layout[0].y * Width + Layout[0].x + 2;
            output.Heatmap[cell * 17] = 0.7f;
            output.Offset_2[cell * 34] = person[0].Item1 - Layout[0].y * 16;
            output.Offset_2[cell * 34 + 17] = person[0].Item2 + 12 - (Layout[0].x + 2) * 16;

            var (count, _, _, _) = PoseNet.CalcScoresAndCoords(output);

            Assert.Equal(1, count);
        }
    }
}
