/*
 * Caches file hashes under a key built from the lowercased path, the file length and the
 * last-write time in ticks. A file that is rewritten with a new size or timestamp gets a new key,
 * so it misses and is hashed again. The old entry stays until InvalidateFile or the periodic
 * cleanup removes it. A timer runs the cleanup every 5 minutes on thread-pool threads while
 * callers use the cache, which is why the store is a ConcurrentDictionary and the hit and miss
 * counters are bumped with Interlocked. Dispose stops the timer, logs the final statistics and
 * empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Velriro.PatchManager.Shared.Security;

namespace Velriro.PatchManager.Client.Core
{
    /// <summary>
    /// Cache for file hashes to avoid recomputing hashes for unchanged files
    /// Thread-safe with automatic invalidation
    /// </summary>
    public sealed class HashCache : IDisposable
    {
        /// <summary>
        /// Keys have the form "path|length|ticks", for example "c:\app\a.dll|1024|&lt;ticks&gt;".
        /// Only GetFileHashAsync adds entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashEntry> _cache = new();
        private readonly ILogger<HashCache> _logger;
        private readonly Timer _cleanupTimer;
        /// <summary>
        /// Incremented through Interlocked in GetFileHashAsync, and read as plain fields in
        /// GetStatistics and the hit log.
        /// </summary>
        private long _hits;
        private long _misses;
        private bool _disposed;

        /// <summary>
        /// The first cleanup fires 5 minutes after construction and then every 5 minutes.
        /// </summary>
        public HashCache(ILogger<HashCache> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Cleanup every 5 minutes (clear stale entries)
            _cleanupTimer = new Timer(CleanupStaleEntries, null, 
                TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Gets cache statistics
        /// </summary>
        public (long hits, long misses, double hitRate) GetStatistics()
        {
            var total = _hits + _misses;
            // The zero-total guard returns 0.0 before any lookup instead of 0/0; for example, 3
            // hits and 1 miss give 0.75.
            var hitRate = total > 0 ? (double)_hits / total : 0.0;
            return (_hits, _misses, hitRate);
        }

        /// <summary>
        /// Gets file hash from cache or computes it if not cached
        /// </summary>
        public async Task<string> GetFileHashAsync(string filePath)
        {
            ArgumentNullException.ThrowIfNull(filePath);

            var fileInfo = new FileInfo(filePath);
            // A missing file throws, so no entry is ever created for it.
            if (!fileInfo.Exists)
            {
                throw new FileNotFoundException($"File not found: {filePath}");
            }

            // Check cache
            var cacheKey = $"{filePath.ToLowerInvariant()}|{fileInfo.Length}|{fileInfo.LastWriteTimeUtc.Ticks}";

            // A hit needs the path, size and write time all to match. Refreshing AccessTime keeps
            // the entry past the 15-minute cleanup cutoff.
            if (_cache.TryGetValue(cacheKey, out var entry))
            {
                // Update access time
                entry.AccessTime = DateTime.UtcNow;
                Interlocked.Increment(ref _hits);

                _logger.LogDebug("Hash cache hit for: {Path} (hit rate: {Rate:P})",
                    filePath, (double)_hits / (_hits + _misses));

                return entry.Hash;
            }

            // Cache miss - compute hash
            Interlocked.Increment(ref _misses);

            _logger.LogDebug("Computing hash for: {Path}", filePath);
            // Two concurrent misses on one key may both compute the hash. TryAdd keeps whichever
            // is stored first, and each caller returns the value it computed.
            var hash = await HashValidator.GenerateFileHashAsync(filePath);

            // Store in cache
            _cache.TryAdd(cacheKey, new HashEntry
            {
                Hash = hash,
                LastModified = fileInfo.LastWriteTimeUtc,
                FileSize = fileInfo.Length,
                AccessTime = DateTime.UtcNow
            });

            return hash;
        }

        /// <summary>
        /// Validates file hash against expected value
        /// Uses cache for performance
        /// </summary>
        public async Task<bool> ValidateFileHashAsync(string filePath, string expectedHash)
        {
            var actualHash = await GetFileHashAsync(filePath);
            // This is an ordinal, case-sensitive comparison, so expectedHash must use the same
            // text form that HashValidator produces.
            return actualHash == expectedHash;
        }

        /// <summary>
        /// Invalidates cache entry for specific file
        /// </summary>
        public void InvalidateFile(string filePath)
        {
            // The trailing "|" limits the prefix to this exact path, so "c:\a.dll" does not remove
            // entries for "c:\a.dll.bak". Every size and time variant of the path is removed.
            var pattern = filePath.ToLowerInvariant() + "|";
            var keysToRemove = _cache.Where(kvp => kvp.Key.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                                     .Select(kvp => kvp.Key)
                                     .ToList();

            foreach (var key in keysToRemove)
            {
                _cache.TryRemove(key, out _);
            }

            if (keysToRemove.Count > 0)
            {
                _logger.LogDebug("Invalidated {Count} cache entries for: {Path}", keysToRemove.Count, filePath);
            }
        }

        /// <summary>
        /// Clears entire cache
        /// </summary>
        public void Clear()
        {
            var count = _cache.Count;
            _cache.Clear();
            _hits = 0;
            _misses = 0;

            _logger.LogInformation("Hash cache cleared ({Count} entries removed)", count);
        }

        /// <summary>
        /// Removes stale entries (accessed > 15 minutes ago)
        /// </summary>
        private void CleanupStaleEntries(object? state)
        {
            // With 5-minute ticks, an idle entry can survive up to about 20 minutes before a pass
            // sees it older than the cutoff.
            var cutoff = DateTime.UtcNow.AddMinutes(-15);
            var staleKeys = _cache.Where(kvp => kvp.Value.AccessTime < cutoff)
                                   .Select(kvp => kvp.Key)
                                   .ToList();

            foreach (var key in staleKeys)
            {
                _cache.TryRemove(key, out _);
            }

            if (staleKeys.Count > 0)
            {
                _logger.LogDebug("Removed {Count} stale hash cache entries", staleKeys.Count);
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                _cleanupTimer?.Dispose();

                // The statistics are read before the cache is cleared.
                var (hits, misses, hitRate) = GetStatistics();
                _logger.LogInformation("Hash cache disposed. Statistics: Hits={Hits}, Misses={Misses}, HitRate={Rate:P}",
                    hits, misses, hitRate);

                _cache.Clear();
                _disposed = true;
            }
        }

        private sealed class HashEntry
        {
            /// <summary>
            /// LastModified and FileSize repeat parts of the key; lookups use only the key.
            /// </summary>
            public required string Hash { get; init; }
            public DateTime LastModified { get; init; }
            public long FileSize { get; init; }
            public DateTime AccessTime { get; set; }
        }
    }
}
