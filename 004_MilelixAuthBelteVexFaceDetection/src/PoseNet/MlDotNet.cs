/*
 * Wraps an ONNX pose model in an ML.NET prediction engine that maps one image array to the four
 * named output tensors.
 */
using System.Collections.Generic;
using Microsoft.ML;
using Microsoft.ML.Data;

namespace Milelix.Auth.BelteVex.FaceDetection.PoseNet
{
    /// <summary>
    /// ML.NET で PoseNet (ONNX) のモデルを実行する
    /// </summary>
    public class MlDotNet
    {
        private readonly PredictionEngine<InputData, OutputData> _engine;

        public MlDotNet(string modelPath)
        {
            var context = new MLContext();
            var pipeline = context.Transforms.ApplyOnnxModel(
                new[] { "heatmap", "offset_2", "displacement_fwd_2", "displacement_bwd_2" },
                new[] { "image" },
                modelPath);
            // Fitting on an empty data view only builds the transform from the input schema, since
            // applying an ONNX model learns nothing.
            var model = pipeline.Fit(context.Data.LoadFromEnumerable(new List<InputData>()));
            // An ML.NET prediction engine is not thread-safe, so Exec should be called from one
            // thread at a time.
            _engine = context.Model.CreatePredictionEngine<InputData, OutputData>(model);
        }

        /// <summary>
        /// 1 x HEIGHT x WIDTH x 3 (RGB) の画像を入力してモデルを実行する
        /// </summary>
        public OutputData Exec(float[] input) => _engine.Predict(new InputData { Image = input });

        public class InputData
        {
            [ColumnName("image")]
            [VectorType(1, Parameters.HEIGHT, Parameters.WIDTH, 3)]
            public float[] Image { get; set; }
        }
    }
}
