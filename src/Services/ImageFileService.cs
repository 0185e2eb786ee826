/*
 * Finds image files by extension and loads downscaled, correctly oriented previews of them.
 * EnumerateImages walks a folder tree lazily and yields supported files as each folder is read.
 * LoadPreview decodes one file, then reads its orientation metadata through ImageCropper helpers
 * and turns the preview to match.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LordaVik.Services;

public static class ImageFileService
{
    /// <summary>
    /// Extensions are matched case-insensitively, so .JPG counts as .jpg.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".webp", ".bmp"
    };

    public static bool IsSupported(string filePath)
        => !string.IsNullOrWhiteSpace(filePath)
           && SupportedExtensions.Contains(Path.GetExtension(filePath));

    public static IEnumerable<string> EnumerateImages(string folderPath)
    {
        // A blank or missing folder yields an empty sequence instead of throwing.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            yield break;

        // An explicit stack avoids recursion on deep trees; being last-in first-out, it visits
        // subfolders in reverse listing order.
        var pendingFolders = new Stack<string>();
        pendingFolders.Push(Path.GetFullPath(folderPath));
        while (pendingFolders.Count > 0)
        {
            var current = pendingFolders.Pop();
            string[] files;
            string[] folders;
            // A folder that cannot be listed is skipped with its whole subtree, and the walk goes
            // on.
            try
            {
                files = Directory.GetFiles(current);
                folders = Directory.GetDirectories(current);
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var file in files)
            {
                if (IsSupported(file)) yield return file;
            }

            foreach (var subfolder in folders)
                pendingFolders.Push(subfolder);
        }
    }

    public static BitmapSource LoadPreview(string filePath, int decodePixelWidth = 1600)
    {
        var fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath) || !IsSupported(fullPath))
            throw new FileNotFoundException("图片不存在或格式不受支持。", fullPath);

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards, and
        // Freeze lets the bitmap cross threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        // Only the width is given, so the height scales with it; this limits the stored layout,
        // before the orientation turn below.
        image.DecodePixelWidth = decodePixelWidth;
        image.UriSource = new Uri(fullPath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        // The EXIF orientation is applied as in ImageCropper.LoadOriginal, so the preview is turned
        // the same way as the original that is cropped.
        Transform? transform;
        using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            transform = ImageCropper.CreateOrientationTransform(ImageCropper.ReadOrientation(frame.Metadata as BitmapMetadata));
        }
        // A null transform leaves the decoded image as it is.
        if (transform is null)
            return image;

        var oriented = new TransformedBitmap(image, transform);
        oriented.Freeze();
        return oriented;
    }
}
