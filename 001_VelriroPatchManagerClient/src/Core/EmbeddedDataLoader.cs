using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Models;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Loads patch configuration and manifest from data appended to the executable
    /// Uses lazy loading so the executable is not read into memory as a whole
    /// </summary>
    public static class EmbeddedDataLoader
    {
        private const string PATCH_MARKER = "VELRIRO_PATCH_DATA";
        /// <summary>
        /// This must equal the UTF-8 byte length of PATCH_MARKER; the scan and the offset
        /// arithmetic use this constant, not the real array length.
        /// </summary>
        private const int MARKER_SIZE = 18; // Length of PATCH_MARKER
        /// <summary>
        /// The data length is stored as an 8-byte Int64 just before the marker, in the byte order
        /// BitConverter uses on this machine.
        /// </summary>
        private const int SIZE_BYTES = 8;

        /// <summary>
        /// Opens the embedded patch data as a lazy-loading stream
        /// </summary>
        /// <param name="logger">Optional logger</param>
        /// <returns>Stream containing ZIP data, or null if not found</returns>
        public static EmbeddedPatchDataStream? OpenPatchDataStream(ILogger? logger = null)
        {
            try
            {
                // Environment.ProcessPath points at the running executable, which carries the
                // archive appended to its end.
                var exePath = Environment.ProcessPath ?? throw new InvalidOperationException("Cannot determine executable path");

                // Use FileStream with optimized buffer size for performance
                // This avoids loading the entire executable into memory
                var fileStream = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read, bufferSize: 65536, useAsync: true);

                // The FileStream is handed over to the returned stream on success, so it is
                // disposed here only on the failure paths.
                try
                {
                    // Find marker position using optimized search
                    var (offset, size) = FindPatchDataLocation(fileStream, logger);

                    // A negative offset means no usable data was found; the reason has already
                    // been logged by the search.
                    if (offset < 0)
                    {
                        fileStream.Dispose();
                        return null;
                    }

                    if (logger != null)
                    {
                        logger.LogInformation(
                            "Found embedded patch data: offset={Offset}, size={Size:N0} bytes",
                            offset, size);
                    }

                    // Return lazy-loading stream
                    return new EmbeddedPatchDataStream(fileStream, offset, size);
                }
                catch
                {
                    fileStream?.Dispose();
                    throw;
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to open patch data stream");
                return null;
            }
        }

        /// <summary>
        /// Finds the location of embedded patch data in the file
        /// Uses optimized search that checks the end of file first (where marker is appended)
        /// </summary>
        private static (long offset, long size) FindPatchDataLocation(FileStream fileStream, ILogger? logger)
        {
            // Layout at the end of the file: [zip data][8-byte length][marker], possibly followed
            // by a signature block.
            var markerBytes = Encoding.UTF8.GetBytes(PATCH_MARKER);

            // Check if file is large enough to contain marker
            if (fileStream.Length < 26) // Minimum size: 8 (size) + 18 (marker)
            {
                logger?.LogWarning("File too small to contain patch data");
                return (-1, 0);
            }

            // Optimization: The marker is appended at the END of the file
            // We'll read from the end in chunks, searching backwards
            // This is much faster than searching the entire file from the beginning

            // Start from the end and search backwards (marker is appended at the end)
            // Limit search to last 50MB or file size, whichever is smaller
            long searchStartPos = Math.Max(0, fileStream.Length - (50 * 1024 * 1024));
            // Only the last 50 MB is scanned. For a 120 MB file the search starts at 70 MB, so a
            // marker sitting earlier than that is not found.
            long totalSearchSize = fileStream.Length - searchStartPos;

            // Read in 8KB chunks (8192 + 18 for overlap)
            int chunkSize = (int)Math.Min(8192, totalSearchSize);
            // Each read takes chunkSize plus MARKER_SIZE bytes, so a marker that straddles two
            // chunks is still seen whole in one of them.
            byte[] buffer = new byte[chunkSize + MARKER_SIZE];

            long markerPos = -1;
            // Starting at Length - chunkSize means the first read covers the final chunk; the
            // extra overlap bytes run past the end and are capped by bytesToRead.
            long currentPos = fileStream.Length - chunkSize;

            // Search from end backwards
            while (currentPos >= searchStartPos)
            {
                // Stepping back can go below zero for small files; clamping makes the last pass
                // read from the start of the file.
                if (currentPos < 0) currentPos = 0;

                int bytesToRead = (int)Math.Min(chunkSize + MARKER_SIZE, fileStream.Length - currentPos);
                fileStream.Position = currentPos;
                int bytesRead = fileStream.Read(buffer, 0, bytesToRead);

                // Search backwards within this chunk
                for (int i = bytesRead - MARKER_SIZE; i >= 0; i--)
                {
                    bool found = true;
                    for (int j = 0; j < MARKER_SIZE; j++)
                    {
                        if (buffer[i + j] != markerBytes[j])
                        {
                            found = false;
                            break;
                        }
                    }

                    if (found)
                    {
                        markerPos = currentPos + i;
                        logger?.LogDebug("Found patch marker at offset: {Offset}", markerPos);
                        break;
                    }
                }

                if (markerPos >= 0) break;

                // Once offset zero has been searched there is nothing left to read.
                if (currentPos == 0) break;

                // Move to previous chunk (overlap by MARKER_SIZE to ensure we don't miss the marker)
                currentPos -= chunkSize;
            }

            if (markerPos < 0)
            {
                logger?.LogWarning("Patch marker not found in file (checked last {Size:N0} bytes). This may indicate the executable was modified after packaging or signing failed to preserve appended data.", totalSearchSize);
                return (-1, 0);
            }

            // Log if marker found in unexpected location (not at end of file)
            // This can happen with Authenticode-signed executables where the signature is appended after the marker
            if (markerPos + MARKER_SIZE != fileStream.Length)
            {
                logger?.LogInformation("Marker found at offset {Offset}, which is {Distance} bytes from end. This is normal for signed executables where Authenticode signature follows the marker.",
                    markerPos, fileStream.Length - (markerPos + MARKER_SIZE));
            }

            // Read size field (stored 8 bytes before marker)
            if (markerPos < 8)
            {
                logger?.LogWarning("Marker found but not enough space for size field");
                return (-1, 0);
            }

            fileStream.Position = markerPos - 8;
            byte[] sizeBytes = new byte[8];
            fileStream.Read(sizeBytes, 0, 8);

            long dataSize = BitConverter.ToInt64(sizeBytes, 0);

            // Validate size
            if (dataSize <= 0 || dataSize > fileStream.Length)
            {
                logger?.LogWarning("Invalid patch data size: {Size}", dataSize);
                return (-1, 0);
            }

            // Calculate offset to patch data start
            long patchDataOffset = markerPos - 8 - dataSize;

            if (patchDataOffset < 0)
            {
                logger?.LogWarning("Invalid patch data structure: calculated offset is negative");
                return (-1, 0);
            }

            logger?.LogInformation(
                "Patch data located: offset={Offset}, size={Size:N0} bytes ({SizeMB:F2} MB)",
                patchDataOffset, dataSize, dataSize / (1024.0 * 1024.0));

            return (patchDataOffset, dataSize);
        }

        /// <summary>
        /// Loads the patch configuration from embedded data (async)
        /// </summary>
        /// <param name="logger">Optional logger</param>
        /// <returns>PatchConfiguration or null if not found/invalid</returns>
        public static async Task<PatchConfiguration?> LoadPatchConfigurationAsync(ILogger? logger = null)
        {
            // Each load opens and scans the executable again; nothing is shared between the
            // configuration and manifest loads.
            using var patchStream = OpenPatchDataStream(logger);
            if (patchStream == null)
                return null;

            try
            {
                // The archive owns the patch stream (leaveOpen is false); the outer using disposes
                // it a second time.
                using var archive = new ZipArchive(patchStream, ZipArchiveMode.Read, leaveOpen: false);

                // Entry names are matched exactly, so the config has to sit at the archive root
                // under this name.
                var configEntry = archive.GetEntry("patch-config.json");
                if (configEntry == null)
                {
                    logger?.LogWarning("patch-config.json not found");
                    return null;
                }

                using var entryStream = configEntry.Open();

                // Configure JSON options to be lenient with comments and trailing commas
                var jsonOptions = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                var configuration = await JsonSerializer.DeserializeAsync<PatchConfiguration>(
                    entryStream,
                    jsonOptions).ConfigureAwait(false);

                return configuration;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to load patch configuration");
                return null;
            }
        }

        /// <summary>
        /// Loads the patch manifest from embedded data (async)
        /// </summary>
        /// <param name="logger">Optional logger</param>
        /// <returns>PatchManifest or null if not found/invalid</returns>
        public static async Task<PatchManifest?> LoadPatchManifestAsync(ILogger? logger = null)
        {
            using var patchStream = OpenPatchDataStream(logger);
            if (patchStream == null)
                return null;

            try
            {
                using var archive = new ZipArchive(patchStream, ZipArchiveMode.Read, leaveOpen: false);

                var manifestEntry = archive.GetEntry("patch-manifest.xml");
                if (manifestEntry == null)
                {
                    logger?.LogWarning("patch-manifest.xml not found");
                    return null;
                }

                using var entryStream = manifestEntry.Open();

                // Deserialize XML (async wrapper since XmlSerializer doesn't have async methods)
                var serializer = new XmlSerializer(typeof(PatchManifest));
                // XmlSerializer only reads synchronously, so the read runs on a worker thread to
                // avoid blocking the caller.
                var manifest = await Task.Run(() =>
                    serializer.Deserialize(entryStream) as PatchManifest);

                return manifest;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to load patch manifest");
                return null;
            }
        }

        /// <summary>
        /// Legacy synchronous method for backward compatibility
        /// Prefer using LoadPatchConfigurationAsync
        /// </summary>
        [Obsolete("Use LoadPatchConfigurationAsync for better performance")]
        public static PatchConfiguration? LoadPatchConfiguration(ILogger? logger = null)
        {
            // The async load resumes off the caller's synchronization context, so blocking on
            // it from the UI thread does not deadlock.
            return LoadPatchConfigurationAsync(logger).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Legacy synchronous method for backward compatibility
        /// Prefer using LoadPatchManifestAsync
        /// </summary>
        [Obsolete("Use LoadPatchManifestAsync for better performance")]
        public static PatchManifest? LoadPatchManifest(ILogger? logger = null)
        {
            return LoadPatchManifestAsync(logger).GetAwaiter().GetResult();
        }
    }
}
