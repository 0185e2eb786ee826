/*
 * Runs a BiRefNet segmentation model through ONNX Runtime to find the main subject of a WPF
 * bitmap, returning its box, confidence, straighten angle and timing. The constructor checks the
 * model file's SHA-256 against one of two built-in hashes, chosen by the GPU flag, before building
 * a single InferenceSession that all later calls reuse. Detection is split: the static
 * PrepareInput resizes and normalizes pixels into a planar float array without touching the
 * session, and DetectPrepared copies that array into a tensor, runs the session, turns logits into
 * probabilities when needed, and hands the mask to MaskProcessor.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using LordaVik.Models;

namespace LordaVik.Services;

/// <summary>
/// 使用本地 BiRefNet ONNX 模型检测图片主体。
/// 推理会话在对象生命周期内复用，避免重复加载模型。
/// </summary>
public sealed class BiRefNetSubjectDetector : ISubjectDetector, IDisposable
{
    public const string ModelFileName = "BiRefNet-general-bb_swin_v1_tiny-epoch_232.onnx";
    public const string ExpectedSha256 = "5600024376F572A557870A5EB0AFB1E5961636BEF4E1E22132025467D0F03333";
    public const string GpuModelFileName = "BiRefNet-lite-fp16.onnx";
    public const string GpuExpectedSha256 = "D39B897CEB16AE654C1731F3DBA0CF9B368D9CAE74B5A57459B455CC8BFEC402";
    /// <summary>
    /// Every image is stretched to this square, so a prepared array must hold 3 × 1024 × 1024 =
    /// 3,145,728 floats.
    /// </summary>
    private const int InputSize = 1024;
    private readonly InferenceSession _session;

    /// <summary>
    /// Always CPU: it forwards useGpu as false, so the CPU hash is the one checked.
    /// </summary>
    public BiRefNetSubjectDetector(string modelPath, int intraOpThreads, ExecutionMode executionMode, int interOpThreads)
        : this(modelPath, false, intraOpThreads, executionMode, interOpThreads)
    {
    }
    public BiRefNetSubjectDetector(string modelPath, bool useGpu = false, int intraOpThreads = -1,
        ExecutionMode executionMode = ExecutionMode.ORT_SEQUENTIAL, int interOpThreads = 1)
    {
        var fullPath = Path.GetFullPath(modelPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("AI 模型文件不存在。", fullPath);
        }

        // 目录文件是外部可替换的数据资源：加载前校验哈希，避免误放或替换为不兼容模型。
        using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            // Each flag accepts only its own hash, so pairing the GPU flag with the CPU model
            // file, or the reverse, fails here.
            var expected = useGpu ? GpuExpectedSha256 : ExpectedSha256;
            if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("AI 模型校验失败，文件可能损坏或被替换。");
            }
        }

        // CPU 默认使用逻辑核心数的一半作为 intra-op 并行度。
        var intra = intraOpThreads < 0 ? Math.Max(1, Environment.ProcessorCount / 2) : intraOpThreads;
        // With the default −1 on an 8-core machine intra becomes 4, and on a 1-core machine Max
        // keeps it at 1; these options are disposed when the constructor ends, after the session
        // is built from them.
        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            IntraOpNumThreads = intra,
            InterOpNumThreads = interOpThreads,
            ExecutionMode = executionMode
        };
        if (useGpu)
        {
            // DirectML 下关闭内存模式。
            options.EnableMemoryPattern = false;
            options.AppendExecutionProvider_DML();
        }
        // Built last, so a missing file or a hash mismatch throws before any model is loaded.
        _session = new InferenceSession(fullPath, options);
    }

    public SubjectDetectionResult Detect(System.Windows.Media.Imaging.BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return DetectPrepared(PrepareInput(image));
    }

    /// <summary>
    /// 后台线程预先完成大矩阵转换，UI 线程只创建当前会话的输入张量，显著降低卡顿。
    /// </summary>
    public static PreparedSubjectInput PrepareInput(System.Windows.Media.Imaging.BitmapSource image)
    {
        ArgumentNullException.ThrowIfNull(image);
        return new PreparedSubjectInput(CreateInputValues(image), image.PixelWidth, image.PixelHeight);
    }

    public SubjectDetectionResult DetectPrepared(PreparedSubjectInput prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);
        if (prepared.Values.Length != 3 * InputSize * InputSize)
        {
            throw new ArgumentException("AI 输入数据尺寸不正确。", nameof(prepared));
        }
        // The timer starts after input preparation, so InferenceTime covers tensor setup, the run
        // and mask analysis but not resizing or normalization.
        var timer = Stopwatch.StartNew();
        var tensor = new DenseTensor<float>([1, 3, InputSize, InputSize]);
        // The flat array is already in CHW order, matching the tensor's row-major layout for shape
        // [1, 3, 1024, 1024], so a straight copy fills it.
        prepared.Values.AsSpan().CopyTo(tensor.Buffer.Span);
        var input = NamedOnnxValue.CreateFromTensor("input_image", tensor);
        // Names must match the exported model's input and output; only output_image is requested,
        // so results[0] is that output.
        using var results = _session.Run([input], ["output_image"]);
        var output = results[0].AsTensor<float>().ToArray();
        NormalizeOutput(output);
        // The 1024-square probability mask is passed with the original width and height, which the
        // analysis receives alongside the mask size.
        var analysis = MaskProcessor.AnalyzeSubject(output, InputSize, InputSize, prepared.ImageWidth, prepared.ImageHeight);
        timer.Stop();
        return new SubjectDetectionResult
        {
            BoundingBox = analysis.Box,
            Confidence = analysis.Confidence,
            InferenceTime = timer.Elapsed,
            StraightenAngleDegrees = analysis.StraightenAngleDegrees,
            StraightenedBoundingBox = analysis.StraightenedBox
        };
    }

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// 使用 WPF 将图片缩放到模型输入尺寸，按 ImageNet 均值和方差归一化后转换为 CHW float。
    /// </summary>
    private static float[] CreateInputValues(System.Windows.Media.Imaging.BitmapSource image)
    {
        // X and Y scale independently, so aspect ratio is not kept: a 2048×1024 image is halved
        // horizontally and unchanged vertically.
        var resized = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.ScaleTransform(
            InputSize / (double)image.PixelWidth, InputSize / (double)image.PixelHeight));
        resized.Freeze();
        // Bgr24 fixes the layout at three bytes per pixel in B, G, R order whatever the source
        // format, which the loop relies on; any alpha is dropped.
        var bgr = new System.Windows.Media.Imaging.FormatConvertedBitmap(resized, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        bgr.Freeze();

        // Rows are exactly 3072 bytes with no padding, so pixel index times three addresses each
        // pixel directly.
        const int stride = InputSize * 3;
        var pixels = new byte[stride * InputSize];
        bgr.CopyPixels(pixels, stride, 0);
        var values = new float[3 * InputSize * InputSize];
        const int plane = InputSize * InputSize;
        for (var pixel = 0; pixel < plane; pixel++)
        {
            var p = pixel * 3;
            // Planes are written in R, G, B order, so red is read at offset 2; a red byte of 255
            // becomes (1 − 0.485) / 0.229 ≈ 2.25, and 0 becomes about −2.12.
            values[pixel] = (pixels[p + 2] / 255f - 0.485f) / 0.229f;
            values[plane + pixel] = (pixels[p + 1] / 255f - 0.456f) / 0.224f;
            values[2 * plane + pixel] = (pixels[p] / 255f - 0.406f) / 0.225f;
        }
        return values;
    }

    /// <summary>按模型导出的概率输出做一次快速边界判断，只有明显 logits 时才执行 Sigmoid。</summary>
    private static void NormalizeOutput(float[] values)
    {
        // If every value already lies in [0, 1], the output is taken as probabilities; one value
        // outside that range sends the whole array through the sigmoid.
        if (!values.Any(value => value < 0 || value > 1))
        {
            return;
        }
        for (var index = 0; index < values.Length; index++)
        {
            // Sigmoid: 0 maps to 0.5, 2 to about 0.88, −2 to about 0.12.
            values[index] = 1 / (1 + MathF.Exp(-values[index]));
        }
    }
}
