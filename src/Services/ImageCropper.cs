/*
 * Loads an image with its EXIF orientation applied and renders a CropPlan into a JPG, PNG or BMP
 * file. LoadOriginal returns a frozen bitmap rotated or flipped to match the orientation tag. Save
 * draws that bitmap scaled and offset onto a canvas pre-filled with the padding colour, so any
 * part of the crop outside the image comes out in that colour.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LordaVik.Models;

namespace LordaVik.Services;

/// <summary>
/// 读取原始图片并输出裁切结果。
/// 超出原图范围的区域使用留白颜色直接补齐，避免逐像素写入造成明显卡顿。
/// </summary>
public static class ImageCropper
{
    public static BitmapSource LoadOriginal(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // 保留原始像素格式并立即加载，同时读取 EXIF 方向。
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Only the first frame is used; OnLoad reads all pixels before the stream closes when the
        // method returns, so the bitmap no longer needs the file.
        var frame = decoder.Frames[0];
        var orientation = ReadOrientation(frame.Metadata as BitmapMetadata);
        BitmapSource oriented = frame;
        var transform = CreateOrientationTransform(orientation);
        // Orientation 1 or any value outside 2–8 gives no transform, and the frame is returned as
        // decoded.
        if (transform is not null)
        {
            oriented = new TransformedBitmap(oriented, transform);
        }

        // 冻结后可跨线程共享。
        oriented.Freeze();
        return oriented;
    }

    public static void Save(BitmapSource source, CropPlan plan, string outputPath, Color paddingColor, int jpegQuality)
    {
        if (plan.OutputWidth is < 1 or > 20000 || plan.OutputHeight is < 1 or > 20000)
        {
            throw new ArgumentOutOfRangeException(nameof(plan), "输出尺寸超出安全范围。");
        }

        var cropBox = plan.CropBox;
        // Scale maps crop units to output pixels, and the whole source is drawn at −crop origin ×
        // scale: crop (80, −20, 240×240) at 480×480 gives scale 2, placing the image at (−160, 40)
        // and leaving the top 40 rows in the padding colour.
        var scaleX = plan.OutputWidth / cropBox.Width;
        var scaleY = plan.OutputHeight / cropBox.Height;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            // The background is drawn first so the image covers it wherever the crop overlaps the
            // source.
            drawing.DrawRectangle(new SolidColorBrush(paddingColor), null, new Rect(0, 0, plan.OutputWidth, plan.OutputHeight));
            drawing.DrawImage(source, new Rect(
                -cropBox.X * scaleX,
                -cropBox.Y * scaleY,
                source.PixelWidth * scaleX,
                source.PixelHeight * scaleY));
        }

        // At 96 DPI one drawing unit equals one output pixel; the result is premultiplied BGRA.
        var target = new RenderTargetBitmap(plan.OutputWidth, plan.OutputHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();

        // The encoder is created before the file is opened, so an unsupported extension throws
        // without leaving an empty file.
        var encoder = CreateEncoder(Path.GetExtension(outputPath), jpegQuality);
        encoder.Frames.Add(BitmapFrame.Create(target));
        // CreateNew will not overwrite: an existing file at outputPath makes this throw an
        // IOException.
        using var outputStream = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        encoder.Save(outputStream);
    }

    /// <summary>
    /// Extension matching ignores case; JPEG quality is clamped, so 0 becomes 1 and 150 becomes
    /// 100.
    /// </summary>
    private static BitmapEncoder CreateEncoder(string extension, int jpegQuality)
        => extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) },
            ".png" => new PngBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            _ => throw new NotSupportedException("当前输出格式仅支持 JPG、PNG 和 BMP。")
        };

    /// <summary>读取手机照片 EXIF 方向；避免用户手机拍摄裁切时得到旋转方向。</summary>
    internal static ushort ReadOrientation(BitmapMetadata? metadata)
    {
        try
        {
            // Tag 274 in the EXIF IFD holds the orientation; null metadata, a missing tag or a
            // value of another type all give 1, meaning no change.
            return metadata?.GetQuery("/app1/ifd/{ushort=274}") is ushort orientation ? orientation : (ushort)1;
        }
        catch (NotSupportedException)
        {
            // Metadata formats that don't support this query throw NotSupportedException, which is
            // also treated as orientation 1.
            return 1;
        }
    }

    /// <summary>把 EXIF 方向 2～8 映射到单次无缩放变换，保持拍摄方向。</summary>
    internal static Transform? CreateOrientationTransform(ushort orientation) => orientation switch
    {
        2 => new ScaleTransform(-1, 1),
        3 => new RotateTransform(180),
        4 => new ScaleTransform(1, -1),
        5 => new MatrixTransform(0, 1, 1, 0, 0, 0),
        6 => new RotateTransform(90),
        7 => new MatrixTransform(0, -1, -1, 0, 0, 0),
        8 => new RotateTransform(270),
        _ => null
    };
}
