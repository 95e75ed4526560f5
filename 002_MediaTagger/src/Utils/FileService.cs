/*
 * Tells pictures and videos apart by their file extension.
 */
namespace MediaTagger;

internal static class FileService
{
    /// <summary>
    /// Compared without regard to case, so ".JPG" counts too.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff" };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".avi", ".mkv", ".mov", ".wmv", ".mpg", ".mpeg", ".m4v", ".webm", ".3gp", ".flv" };

    /// <summary>
    /// Takes the extension including its dot; a file with no extension matches neither set.
    /// </summary>
    public static bool IsImageFile(FileInfo file) => ImageExtensions.Contains(file.Extension);

    /// <summary>
    /// Works on a bare name or path rather than a FileInfo.
    /// </summary>
    public static bool IsVideoFile(string fileName) => VideoExtensions.Contains(Path.GetExtension(fileName));
}
