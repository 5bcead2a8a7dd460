/*
 * Keeps a per-user encrypted file cache with one file per category and key. Write serializes the
 * value, wraps it in an envelope with its version, category, key and creation time, and protects
 * it with DPAPI. It then evicts old files to stay within the count and byte limits, and swaps a
 * temp file into place. TryRead reverses these steps and rejects any envelope that does not match
 * the requested name or has expired. A static lock serializes every call in the process. Failures
 * of the types CacheFailure accepts are swallowed: reads report a miss and writes are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ComponentAnalysisEditor
{
    internal sealed class SupportLocalCache
    {
        private const int Version = 1;
        private const int DefaultEntryBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Static, so all instances share it, even if they point at the same directory; it is a
        /// process-local monitor and does not coordinate separate processes.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Passed to both Protect and Unprotect; if the two differ, Unprotect throws
        /// CryptographicException and the read becomes a miss.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MCAT.AI-support.local-cache.v1");
        private static readonly Regex CategoryPattern = new Regex(@"\A[a-z][a-z0-9_-]{0,31}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 lowercase hex characters, which is the shape Hash returns; \z also rejects a
        /// trailing newline.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches only names that CachePath builds, so listing, pruning and Clear leave temp files
        /// and unrelated files alone.
        /// </summary>
        private static readonly Regex FilePattern = new Regex(@"\A[a-z][a-z0-9_-]{0,31}-[a-f0-9]{64}\.mccache\z", RegexOptions.CultureInvariant);
        private readonly TimeSpan maxAge;
        private readonly int maxEntries;
        private readonly int maxEntryBytes;
        private readonly long maxTotalBytes;
        private readonly Func<DateTime> utcNow;

        internal string DirectoryPath { get; }

        /// <summary>
        /// Defaults are 90 days, 4096 entries, 128 MiB in total and 16 MiB per entry.
        /// </summary>
        internal SupportLocalCache(string directory)
            : this(directory, TimeSpan.FromDays(90), 4096, 128L * 1024L * 1024L, DefaultEntryBytes, () => DateTime.UtcNow)
        {
        }

        internal SupportLocalCache(string directory, TimeSpan maxAge, int maxEntries, long maxTotalBytes, int maxEntryBytes, Func<DateTime> utcNow)
        {
            try
            {
                // An empty or unresolvable path leaves DirectoryPath empty, and Valid then turns
                // every operation into a no-op.
                DirectoryPath = string.IsNullOrWhiteSpace(directory) ? "" : Path.GetFullPath(directory);
            }
            catch (Exception ex) when (CacheFailure(ex))
            {
                DirectoryPath = "";
            }
            this.maxAge = maxAge;
            this.maxEntries = maxEntries;
            this.maxTotalBytes = maxTotalBytes;
            this.maxEntryBytes = maxEntryBytes;
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, written as lowercase hex, so the result always passes
        /// KeyPattern; null hashes the same as "".
        /// </summary>
        internal static string Hash(string value)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? "")).Select(
                    delegate(byte b) { return b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture); }));
            }
        }

        internal bool TryRead<T>(string category, string key, out T value)
        {
            value = default(T);
            if (!Valid(category, key)) return false;
            lock (Gate)
            {
                try
                {
                    if (!SafeDirectory(false)) return false;
                    string path = CachePath(category, key);
                    var info = new FileInfo(path);
                    // The size and reparse-point checks run before ReadAllBytes, so an oversized
                    // or linked file is never loaded.
                    if (!info.Exists || info.Length < 1 || info.Length > maxEntryBytes
                        || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
                    byte[] protectedBytes = File.ReadAllBytes(path);
                    byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                    if (plain.Length > maxEntryBytes) return false;
                    var serializer = Serializer();
                    var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(plain));
                    DateTime now = utcNow().ToUniversalTime();
                    long nowTicks = now.Ticks;
                    // Checking that the stored category and key match stops a file copied to
                    // another cache name from being served as that entry. Timestamps later than
                    // now are rejected. For example, with a 90-day maxAge, an entry written 91
                    // days ago is a miss unless its category is an analysis one.
                    if (envelope == null || envelope.Version != Version || envelope.Category != category
                        || envelope.Key != key || envelope.CreatedUtcTicks < DateTime.MinValue.Ticks
                        || envelope.CreatedUtcTicks > nowTicks
                        || (!IsAnalysisHistory(category) && nowTicks - envelope.CreatedUtcTicks > maxAge.Ticks) || envelope.Json == null)
                        return false;
                    value = serializer.Deserialize<T>(envelope.Json);
                    // A stored JSON null counts as a miss for reference types.
                    return value != null;
                }
                catch (Exception ex) when (CacheFailure(ex))
                {
                    value = default(T);
                    return false;
                }
            }
        }

        internal void Write<T>(string category, string key, T value)
        {
            // Null values and invalid names are ignored silently rather than treated as errors.
            if (!Valid(category, key) || value == null) return;
            lock (Gate)
            {
                string temp = null;
                try
                {
                    var serializer = Serializer();
                    var envelope = new Envelope { Version = Version, Category = category, Key = key,
                        CreatedUtcTicks = utcNow().ToUniversalTime().Ticks, Json = serializer.Serialize(value) };
                    byte[] plain = Encoding.UTF8.GetBytes(serializer.Serialize(envelope));
                    // Values too large to cache are skipped, and any existing file for this key
                    // stays as it was.
                    if (plain.Length > maxEntryBytes) return;
                    byte[] protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                    if (protectedBytes.Length > maxEntryBytes || protectedBytes.Length > maxTotalBytes
                        || !SafeDirectory(true)) return;
                    string path = CachePath(category, key);
                    // May throw IOException, which CacheFailure accepts, so the write is
                    // abandoned; files already evicted stay deleted.
                    PruneForWrite(path, protectedBytes.Length);
                    temp = Path.Combine(DirectoryPath, ".mcat-cache-" + Guid.NewGuid().ToString("N") + ".tmp");
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        output.Write(protectedBytes, 0, protectedBytes.Length);
                        output.Flush(true);
                    }
                    // File.Replace needs the destination to exist and File.Move needs it to be
                    // absent. Writing to a temp file in the same directory first means a reader
                    // never sees a partly written entry.
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    // Clearing temp marks success, so the finally block does not delete the file
                    // that was just renamed.
                    temp = null;
                }
                catch (Exception ex) when (CacheFailure(ex)) { }
                finally
                {
                    if (temp != null)
                    {
                        try { File.Delete(temp); }
                        catch (Exception ex) when (CacheFailure(ex)) { }
                    }
                }
            }
        }

        internal void Clear()
        {
            lock (Gate)
            {
                try
                {
                    if (!SafeDirectory(false)) return;
                    // A file that fails to delete is skipped, and the loop goes on with the rest.
                    foreach (FileInfo file in CacheFiles())
                    {
                        try { file.Delete(); }
                        catch (Exception ex) when (CacheFailure(ex)) { }
                    }
                }
                catch (Exception ex) when (CacheFailure(ex)) { }
            }
        }

        private bool Valid(string category, string key)
        {
            // Non-positive limits and an empty directory also act as a switch that disables the
            // whole cache.
            return !string.IsNullOrEmpty(DirectoryPath) && maxEntries > 0 && maxEntryBytes > 0
                && maxTotalBytes > 0 && maxAge > TimeSpan.Zero
                && category != null && CategoryPattern.IsMatch(category) && key != null && KeyPattern.IsMatch(key);
        }

        private string CachePath(string category, string key)
        {
            return Path.Combine(DirectoryPath, category + "-" + key + ".mccache");
        }

        private static bool IsAnalysisHistory(string category)
        {
            // Categories of this kind are exempt from the maxAge expiry in TryRead.
            return category == "analysis" || category.StartsWith("analysis_", StringComparison.Ordinal);
        }

        private JavaScriptSerializer Serializer()
        {
            // A fresh serializer on each call, with its JSON length capped at maxEntryBytes
            // characters and its nesting depth at 64.
            return new JavaScriptSerializer { MaxJsonLength = maxEntryBytes, RecursionLimit = 64 };
        }

        /// <summary>
        /// Only Write creates the directory; reads and Clear return false when it is missing. A
        /// directory that is itself a reparse point is refused.
        /// </summary>
        private bool SafeDirectory(bool create)
        {
            if (string.IsNullOrEmpty(DirectoryPath)) return false;
            DirectoryInfo directory = new DirectoryInfo(DirectoryPath);
            if (!directory.Exists)
            {
                if (!create) return false;
                directory.Create();
            }
            return (File.GetAttributes(DirectoryPath) & FileAttributes.ReparsePoint) == 0;
        }

        private List<FileInfo> CacheFiles()
        {
            return new DirectoryInfo(DirectoryPath).GetFiles("*.mccache", SearchOption.TopDirectoryOnly)
                .Where(file => FilePattern.IsMatch(file.Name) && (file.Attributes & FileAttributes.ReparsePoint) == 0).ToList();
        }

        private void PruneForWrite(string replacing, long bytes)
        {
            // The file being overwritten is left out, since it will be replaced rather than added.
            // The rest are evicted oldest-first by last write time, with ties broken by name. For
            // example, with maxEntries 3 and three 10-byte files retained, a new entry gives 4 >
            // 3, so the oldest is deleted; then 2 + 1 ≤ 3, and the loop stops.
            List<FileInfo> retained = CacheFiles().Where(file => !string.Equals(file.FullName, replacing, StringComparison.OrdinalIgnoreCase))
                .OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.Name, StringComparer.Ordinal).ToList();
            long total = retained.Sum(file => file.Length);
            int entries = retained.Count;
            foreach (FileInfo file in retained)
            {
                if (entries + 1 <= maxEntries && total + bytes <= maxTotalBytes) break;
                long length = file.Length;
                file.Delete();
                total -= length;
                entries--;
            }
            if (entries + 1 > maxEntries || total + bytes > maxTotalBytes)
                throw new IOException("Local cache capacity could not be reserved.");
        }

        private static bool CacheFailure(Exception ex)
        {
            // Used as an exception filter, so exception types not listed here propagate to the
            // caller.
            return ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                || ex is CryptographicException || ex is ArgumentException || ex is InvalidOperationException
                || ex is NotSupportedException || ex is FormatException;
        }

        /// <summary>
        /// The payload is stored as an inner JSON string, so the metadata can be checked before the
        /// payload is deserialized as T.
        /// </summary>
        private sealed class Envelope
        {
            public int Version { get; set; }
            public string Category { get; set; }
            public string Key { get; set; }
            public long CreatedUtcTicks { get; set; }
            public string Json { get; set; }
        }
    }
}
