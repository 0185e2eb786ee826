/*
 * Wraps one image path and derives its file name and folder from it.
 */
using System.IO;

namespace LordaVik.Models;

public sealed class ImageItem
{
    public required string FilePath { get; init; }
    public string FileName => Path.GetFileName(FilePath);
    public string DirectoryName => Path.GetDirectoryName(FilePath) ?? string.Empty;
}
