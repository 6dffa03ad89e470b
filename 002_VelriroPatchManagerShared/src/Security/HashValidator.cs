using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Text;

namespace Velriro.PatchManager.Shared.Security;

/// <summary>
/// SHA-256 hashes of files and directories, as lowercase hexadecimal text
/// </summary>
public static class HashValidator
{
    public static async Task<string> GenerateFileHashAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, useAsync: true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream).ConfigureAwait(false));
    }

    /// <summary>
    /// Hashes the directory's files in ordinal order of their relative paths ('/' separated),
    /// each as its relative path and its file hash, so a renamed, added, removed or changed file
    /// changes the result.
    /// </summary>
    public static async Task<string> GenerateDirectoryHashAsync(string path, bool recursive, List<string>? excludePatterns)
    {
        var listing = new StringBuilder();
        foreach (var (relativePath, fullPath) in ListFiles(path, recursive, excludePatterns))
        {
            listing.Append(relativePath).Append(':')
                .Append(await GenerateFileHashAsync(fullPath).ConfigureAwait(false)).Append('\n');
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(listing.ToString())));
    }

    public static Task<(long totalSize, int fileCount)> GetDirectoryMetadataAsync(string path, bool recursive,
        List<string>? excludePatterns = null)
    {
        return Task.Run(() =>
        {
            var files = ListFiles(path, recursive, excludePatterns).ToList();
            return (files.Sum(file => new FileInfo(file.fullPath).Length), files.Count);
        });
    }

    public static async Task<bool> ValidateFileHashAsync(string path, string expectedHash)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        return string.Equals(await GenerateFileHashAsync(path).ConfigureAwait(false), expectedHash,
            StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<Dictionary<string, bool>> ValidateMultipleFilesAsync(Dictionary<string, string> pathToHash)
    {
        var results = new Dictionary<string, bool>();
        foreach (var (path, expectedHash) in pathToHash)
        {
            results[path] = await ValidateFileHashAsync(path, expectedHash).ConfigureAwait(false);
        }

        return results;
    }

    private static IEnumerable<(string relativePath, string fullPath)> ListFiles(string path, bool recursive,
        List<string>? excludePatterns)
    {
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.EnumerateFiles(path, "*", option)
            .Select(file => (relativePath: Path.GetRelativePath(path, file).Replace('\\', '/'), fullPath: file))
            .Where(file => excludePatterns == null || !excludePatterns.Any(pattern =>
                FileSystemName.MatchesSimpleExpression(pattern, file.relativePath) ||
                FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(file.fullPath))))
            .OrderBy(file => file.relativePath, StringComparer.Ordinal);
    }
}
