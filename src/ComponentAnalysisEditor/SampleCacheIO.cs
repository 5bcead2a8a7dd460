/*
 * Caches a built Sample as an XML file under the application folder, named from the source file's
 * path, and reuses it only while the source's length, last-write time and an extraction-settings
 * fingerprint are unchanged. Callers capture a SampleCacheReadContext first, and TryLoad and
 * TrySave compare that snapshot with a fresh capture, so a change to the file or settings during
 * the work throws the result away. Loading falls back to an older directory and copies a valid
 * entry forward. Saving writes a temp file and renames it under a lock, then trims the directory
 * by least recent use. The load, save and capture paths catch every exception and report failure
 * instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace ComponentAnalysisEditor
{
    public static class SampleCacheIO
    {
        /// <summary>
        /// Serializes the temp-write, rename and trim step among savers in this process; reads take
        /// no lock.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// IsValid rejects files with any other version, so changing this number invalidates every
        /// existing entry.
        /// </summary>
        private const int CacheVersion = 7;
        private const string CacheDirectoryName = "cache";
        private const string LegacyCacheDirectoryName = "sample_cache";
        /// <summary>
        /// Also the search pattern in EnforceCacheLimit, so in-progress files ending in ".tmp" are
        /// not counted or deleted.
        /// </summary>
        private const string CacheExtension = ".mcatcache";

        /// <summary>
        /// Captures the context just before loading, so only changes made during the load itself
        /// are detected.
        /// </summary>
        public static bool TryLoad(string sourcePath, out Sample sample)
        {
            sample = null;
            SampleCacheReadContext context;
            return TryCaptureReadContext(sourcePath, out context)
                && TryLoad(sourcePath, context, out sample);
        }

        /// <summary>
        /// Returns true only when a cache file validates against both the live source and the
        /// context, builds into a non-null Sample, and the source still matches the context after
        /// the build.
        /// </summary>
        internal static bool TryLoad(string sourcePath, SampleCacheReadContext context, out Sample sample)
        {
            sample = null;
            try
            {
                // A zero or negative size limit disables the cache for reads as well as writes.
                if (AppConfig.GetSampleCacheMaxBytes() <= 0)
                    return false;

                var sourceInfo = new FileInfo(sourcePath);
                if (!sourceInfo.Exists)
                    return false;

                // The primary directory is tried first; the legacy directory is consulted only
                // when no primary file exists.
                string cachePath = GetCachePath(sourceInfo.FullName);
                string actualCachePath = cachePath;
                bool legacyCache = false;
                if (!File.Exists(actualCachePath))
                {
                    actualCachePath = GetLegacyCachePath(sourceInfo.FullName);
                    if (!File.Exists(actualCachePath))
                        return false;

                    legacyCache = true;
                }

                var serializer = new XmlSerializer(typeof(SampleCacheFile));
                SampleCacheFile cache;
                using (var fs = File.OpenRead(actualCachePath))
                {
                    cache = (SampleCacheFile)serializer.Deserialize(fs);
                }

                // Validation comes before migration and touching, so a stale legacy file is never
                // copied forward.
                if (!IsValid(cache, sourceInfo, context))
                    return false;

                // The copy succeeds only when no primary file exists; the legacy file is left in
                // place either way.
                if (legacyCache && TryCopyLegacyCache(actualCachePath, cachePath))
                    actualCachePath = cachePath;

                // Refreshing the access time makes EnforceCacheLimit treat this entry as recently
                // used.
                TryTouch(actualCachePath);

                // The stored raw sample is wrapped in a one-element ProjectData and rebuilt with
                // ProjectIO.ApplyToApp, mirroring the BuildFromApp call in TrySave.
                var raw = new ProjectData();
                raw.Samples.Add(cache.Sample);

                List<Sample> builtSamples = new List<Sample>();
                ProjectIO.ApplyToApp(raw, builtSamples, null, null);

                if (builtSamples.Count == 0 || builtSamples[0] == null)
                    return false;

                // If the source or settings changed while the cache was read and built, the sample
                // may describe an older file, so it is discarded.
                if (!IsCurrent(sourcePath, context))
                    return false;

                sample = builtSamples[0];
                return true;
            }
            catch
            {
                // Any I/O, XML or build exception is treated as a cache miss.
                sample = null;
                return false;
            }
        }

        /// <summary>
        /// A context captured here reflects the source at save time; callers that built the sample
        /// earlier should pass the context taken before reading to the other overload.
        /// </summary>
        public static void TrySave(string sourcePath, Sample sample)
        {
            SampleCacheReadContext context;
            if (TryCaptureReadContext(sourcePath, out context))
                TrySave(sourcePath, sample, context);
        }

        internal static void TrySave(string sourcePath, Sample sample, SampleCacheReadContext context)
        {
            try
            {
                if (AppConfig.GetSampleCacheMaxBytes() <= 0)
                    return;

                // First currency check: nothing is written if the source or settings changed since
                // the context was captured.
                if (sample == null || !IsCurrent(sourcePath, context))
                    return;

                var sourceInfo = new FileInfo(sourcePath);
                if (!sourceInfo.Exists)
                    return;

                // BuildFromApp yields the serializable form; an empty result means there is
                // nothing to store.
                var raw = ProjectIO.BuildFromApp(new List<Sample>() { sample }, null, null);
                if (raw.Samples == null || raw.Samples.Count == 0)
                    return;

                // Identity fields come from the context rather than the live file, so the entry
                // describes the source as it was when the sample was read.
                var cache = new SampleCacheFile()
                {
                    Version = CacheVersion,
                    SourcePath = context.SourcePath,
                    SourceLength = context.SourceLength,
                    SourceLastWriteUtcTicks = context.SourceLastWriteUtcTicks,
                    ScanXicEnabled = context.ScanXicEnabled,
                    ExtractionFingerprint = context.ExtractionFingerprint,
                    Sample = raw.Samples[0]
                };

                lock (CacheLock)
                {
                    string cachePath = GetCachePath(sourceInfo.FullName);
                    Directory.CreateDirectory(GetCacheDirectory());

                    // A unique temp name keeps concurrent writers of the same source apart, and
                    // readers never open a half-written primary file.
                    string tempPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    var serializer = new XmlSerializer(typeof(SampleCacheFile));
                    using (var fs = File.Create(tempPath))
                    {
                        serializer.Serialize(fs, cache);
                    }

                    // Third check after serializing, because writing can take long enough for the
                    // source to change.
                    if (!IsCurrent(sourcePath, context))
                    {
                        File.Delete(tempPath);
                        return;
                    }

                    // File.Move does not overwrite an existing target, so the old entry is deleted
                    // first; a reader in between simply misses.
                    if (File.Exists(cachePath))
                        File.Delete(cachePath);

                    File.Move(tempPath, cachePath);
                    // Trimming runs after every write. With a 100 MB limit and entries of 60 MB
                    // (older) and 50 MB, the older one is deleted and the total drops to 50 MB.
                    EnforceCacheLimit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Length and write time are checked for both the stored entry and the context against the
        /// live file, so all three must agree.
        /// </summary>
        private static bool IsValid(SampleCacheFile cache, FileInfo sourceInfo, SampleCacheReadContext context)
        {
            if (cache == null || cache.Sample == null || context == null)
                return false;
            if (cache.Version != CacheVersion)
                return false;
            // Any difference in scan-XIC mode or extraction settings makes the entry unusable.
            if (cache.ScanXicEnabled != context.ScanXicEnabled
                || !string.Equals(cache.ExtractionFingerprint, context.ExtractionFingerprint, StringComparison.Ordinal))
            {
                return false;
            }
            if (cache.SourceLength != sourceInfo.Length)
                return false;
            if (cache.SourceLastWriteUtcTicks != sourceInfo.LastWriteTimeUtc.Ticks)
                return false;

            // The file name holds only a truncated path hash, so the stored full path confirms
            // that the entry belongs to this exact source.
            if (!string.Equals(NormalizePath(cache.SourcePath), NormalizePath(sourceInfo.FullName), StringComparison.OrdinalIgnoreCase))
                return false;

            // Rejects a context captured for another file or for an earlier state of this one.
            if (!string.Equals(NormalizePath(context.SourcePath), NormalizePath(sourceInfo.FullName), StringComparison.OrdinalIgnoreCase))
                return false;
            if (context.SourceLength != sourceInfo.Length)
                return false;
            if (context.SourceLastWriteUtcTicks != sourceInfo.LastWriteTimeUtc.Ticks)
                return false;

            return true;
        }

        /// <summary>
        /// Returns false when caching is disabled, the source is missing, or the settings changed
        /// while the fingerprint was computed.
        /// </summary>
        internal static bool TryCaptureReadContext(string sourcePath, out SampleCacheReadContext context)
        {
            context = null;
            try
            {
                if (AppConfig.GetSampleCacheMaxBytes() <= 0)
                    return false; // cache disabled

                var sourceInfo = new FileInfo(sourcePath);
                if (!sourceInfo.Exists)
                    return false; // no source to cache

                string fingerprint;
                int scanXicEnabled;
                if (!TryGetExtractionFingerprint(out fingerprint, out scanXicEnabled))
                    return false;
                // Tagging .mzml sources (any letter case) makes their fingerprint differ from the
                // plain settings hash, so changing the tag invalidates only mzML entries.
                if (string.Equals(sourceInfo.Extension, ".mzml", StringComparison.OrdinalIgnoreCase))
                    fingerprint += ":mzML-native-chromatograms-v1";

                context = new SampleCacheReadContext()
                {
                    SourcePath = sourceInfo.FullName,
                    SourceLength = sourceInfo.Length,
                    SourceLastWriteUtcTicks = sourceInfo.LastWriteTimeUtc.Ticks,
                    ScanXicEnabled = scanXicEnabled,
                    ExtractionFingerprint = fingerprint
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ScanXicEnabled is not compared separately here because it is already hashed into the
        /// fingerprint.
        /// </summary>
        private static bool IsCurrent(string sourcePath, SampleCacheReadContext expected)
        {
            SampleCacheReadContext actual;
            return expected != null
                && TryCaptureReadContext(sourcePath, out actual)
                && string.Equals(NormalizePath(expected.SourcePath), NormalizePath(actual.SourcePath), StringComparison.OrdinalIgnoreCase)
                && expected.SourceLength == actual.SourceLength
                && expected.SourceLastWriteUtcTicks == actual.SourceLastWriteUtcTicks
                && string.Equals(expected.ExtractionFingerprint, actual.ExtractionFingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads each setting once, hashes the XIC sheet contents, then rereads every setting and
        /// gives up if any differ; otherwise the values are hashed with SHA-256 and Base64-encoded.
        /// </summary>
        private static bool TryGetExtractionFingerprint(out string fingerprint, out int scanXicEnabled)
        {
            fingerprint = null;
            scanXicEnabled = AppConfig.GetScanXicEnabled() ? 1 : 0;
            bool missingMz2 = AppConfig.GetXicMissingMz2ZeroFillEnabled();
            // Base peak is forced off when scan XIC is off, so toggling it then does not
            // invalidate entries.
            bool basePeak = scanXicEnabled != 0 && AppConfig.GetXicBasePeakEnabled();
            bool lcd = AppConfig.GetLcdPumpPressureEnabled();
            bool lcdTic = AppConfig.GetLcdTicEnabled();
            double ticMerge = AppConfig.GetTicRtMergeWidthMinutes();
            // The sheet path and culture matter only with scan XIC on; otherwise they hash as
            // empty strings.
            string rawXicPath = scanXicEnabled == 0 ? "" : AppConfig.GetXicSheetPathForExtraction();
            string xicPath = string.IsNullOrWhiteSpace(rawXicPath)
                ? ""
                : NormalizePath(rawXicPath).ToUpperInvariant();
            string cultureIdentity = scanXicEnabled == 0 ? "" : GetNumericCultureIdentity();
            // Identity is "unused" with XIC off, "not-configured" for a blank path, "missing" when
            // the file or folder is not found, or else the sheet's content hash. Other I/O errors
            // reach TryCaptureReadContext's catch, so capture fails.
            string xicPathIdentity = "unused";
            if (scanXicEnabled != 0)
            {
                xicPathIdentity = "not-configured";
                if (xicPath.Length != 0)
                {
                    try
                    {
                        // FileShare.Read lets other readers open the sheet, but opening fails
                        // while another process has it open for writing.
                        using (var stream = new FileStream(
                                   rawXicPath,
                                   FileMode.Open,
                                   FileAccess.Read,
                                   FileShare.Read))
                        using (var sha = SHA256.Create())
                        {
                            xicPathIdentity = Convert.ToBase64String(sha.ComputeHash(stream));
                        }
                    }
                    catch (FileNotFoundException) { xicPathIdentity = "missing"; }
                    catch (DirectoryNotFoundException) { xicPathIdentity = "missing"; }
                }
            }

            // Detects settings changed while the sheet was hashed, which could otherwise mix old
            // and new values; NormalizeConfiguredSheetPath applies the same transform as xicPath.
            if (scanXicEnabled != (AppConfig.GetScanXicEnabled() ? 1 : 0)
                || missingMz2 != AppConfig.GetXicMissingMz2ZeroFillEnabled()
                || basePeak != (scanXicEnabled != 0 && AppConfig.GetXicBasePeakEnabled())
                || lcd != AppConfig.GetLcdPumpPressureEnabled()
                || lcdTic != AppConfig.GetLcdTicEnabled()
                || ticMerge != AppConfig.GetTicRtMergeWidthMinutes()
                || !string.Equals(cultureIdentity, scanXicEnabled == 0 ? "" : GetNumericCultureIdentity(), StringComparison.Ordinal)
                || !string.Equals(xicPath,
                    scanXicEnabled == 0
                        ? ""
                        : NormalizeConfiguredSheetPath(AppConfig.GetXicSheetPathForExtraction()),
                    StringComparison.Ordinal))
            {
                return false; // config changed during read; do not assign or write cache
            }

            // BinaryWriter length-prefixes strings, so field boundaries stay unambiguous: "ab"
            // then "c" hashes differently from "a" then "bc".
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            using (var sha = SHA256.Create())
            {
                // The leading tag is hashed too, so changing it invalidates every fingerprint.
                writer.Write("LCD extraction v3");
                writer.Write(scanXicEnabled);
                writer.Write(missingMz2);
                writer.Write(basePeak);
                writer.Write(lcd);
                writer.Write(lcdTic);
                // The double is written as its exact bits, so any change in merge width changes
                // the hash.
                writer.Write(ticMerge);
                writer.Write(xicPath);
                writer.Write(xicPathIdentity);
                writer.Write(cultureIdentity);
                writer.Flush();
                fingerprint = Convert.ToBase64String(sha.ComputeHash(stream.ToArray()));
            }
            return true;
        }

        private static string NormalizeConfiguredSheetPath(string path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? ""
                : NormalizePath(path).ToUpperInvariant();
        }

        /// <summary>
        /// Returns the Base64 of the raw serialized fields rather than a hash, so any change in
        /// culture name or number symbols changes the fingerprint.
        /// </summary>
        private static string GetNumericCultureIdentity()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var number = culture.NumberFormat;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(culture.Name);
                writer.Write(number.NumberDecimalSeparator);
                writer.Write(number.PositiveSign);
                writer.Write(number.NegativeSign);
                writer.Write(number.NaNSymbol);
                writer.Write(number.PositiveInfinitySymbol);
                writer.Write(number.NegativeInfinitySymbol);
                writer.Flush();
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Produces the safe file-name stem, cut to 48 characters, plus "_", 16 hex digits and the
        /// extension; sources with the same name in different folders differ by the hash.
        /// </summary>
        private static string GetCachePath(string sourcePath)
        {
            string name = MakeSafeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            if (name.Length > 48)
                name = name.Substring(0, 48);

            string pathHash = GetPathHash(sourcePath);
            return Path.Combine(GetCacheDirectory(), name + "_" + pathHash + CacheExtension);
        }

        /// <summary>
        /// Resolved against the application base directory, not the working directory.
        /// </summary>
        public static string GetCacheDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CacheDirectoryName);
        }

        /// <summary>
        /// Caches generated before the directory name changed.
        /// </summary>
        private static string GetLegacyCachePath(string sourcePath)
        {
            // Uses the same naming as GetCachePath, so a legacy entry maps one-to-one to its
            // primary name.
            string name = MakeSafeFileName(Path.GetFileNameWithoutExtension(sourcePath));
            if (name.Length > 48)
                name = name.Substring(0, 48);

            string pathHash = GetPathHash(sourcePath);
            return Path.Combine(GetLegacyCacheDirectory(), name + "_" + pathHash + CacheExtension);
        }

        private static string GetLegacyCacheDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LegacyCacheDirectoryName);
        }

        /// <summary>
        /// Never overwrites a primary entry: File.Copy without overwrite throws if a concurrent
        /// save created it, and the catch returns false.
        /// </summary>
        private static bool TryCopyLegacyCache(string legacyPath, string primaryPath)
        {
            try
            {
                if (string.IsNullOrEmpty(legacyPath) || string.IsNullOrEmpty(primaryPath))
                    return false;
                if (!File.Exists(legacyPath) || File.Exists(primaryPath))
                    return false;

                Directory.CreateDirectory(GetCacheDirectory());
                File.Copy(legacyPath, primaryPath, false);
                EnforceCacheLimit();
                return true;
            }
            catch
            {
                return false; // migration is best-effort
            }
        }

        private static void TryTouch(string cachePath)
        {
            try
            {
                File.SetLastAccessTimeUtc(cachePath, DateTime.UtcNow);
            }
            catch
            {
                // Timestamp refresh is best-effort; a locked or read-only cache is still usable.
            }
        }

        /// <summary>
        /// Sums the sizes of all cache files and, when over the limit, deletes the least recently
        /// used first until the total fits. A file whose length cannot be read counts as zero.
        /// </summary>
        private static void EnforceCacheLimit()
        {
            try
            {
                long maxBytes = AppConfig.GetSampleCacheMaxBytes();
                if (maxBytes <= 0)
                    return;

                var directory = new DirectoryInfo(GetCacheDirectory());
                if (!directory.Exists)
                    return;

                FileInfo[] files = directory.GetFiles("*" + CacheExtension, SearchOption.TopDirectoryOnly);
                long totalBytes = 0;
                foreach (FileInfo file in files)
                {
                    try { totalBytes += file.Length; } catch { }
                }
                if (totalBytes <= maxBytes)
                    return;

                // Least recently used first; path is a stable tie-breaker for files with equal timestamps.
                Array.Sort(files, CompareCacheFilesByUseTime);
                foreach (FileInfo file in files)
                {
                    if (totalBytes <= maxBytes)
                        break;

                    try
                    {
                        long fileBytes = file.Length;
                        file.Delete();
                        totalBytes -= fileBytes;
                    }
                    catch
                    {
                        // A file may be locked by another process; the cleanup is retried after the next write.
                    }
                }
            }
            catch
            {
                // Cache size enforcement is best-effort and must never affect analysis.
            }
        }

        /// <summary>
        /// Falls back to the last-write time when the access time is DateTime.MinValue; equal times
        /// are ordered by path, ignoring case.
        /// </summary>
        private static int CompareCacheFilesByUseTime(FileInfo left, FileInfo right)
        {
            DateTime leftTime = left.LastAccessTimeUtc > DateTime.MinValue ? left.LastAccessTimeUtc : left.LastWriteTimeUtc;
            DateTime rightTime = right.LastAccessTimeUtc > DateTime.MinValue ? right.LastAccessTimeUtc : right.LastWriteTimeUtc;
            int timeComparison = DateTime.Compare(leftTime, rightTime);
            if (timeComparison != 0)
                return timeComparison;
            return string.Compare(left.FullName, right.FullName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the full path without trailing separators, for example "C:\data\" becomes
        /// "C:\data"; input GetFullPath rejects, including null or empty, comes back as given, with
        /// null as "".
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                return Path.GetFullPath(path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                return path ?? string.Empty;
            }
        }

        /// <summary>
        /// Each character from Path.GetInvalidFileNameChars becomes '_'; a blank or whitespace-only
        /// result becomes "sample".
        /// </summary>
        private static string MakeSafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "sample";

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

            string safe = sb.ToString().Trim();
            return safe.Length == 0 ? "sample" : safe;
        }

        /// <summary>
        /// Upper-casing the normalized path maps spellings that differ only in case to one entry;
        /// the first 8 bytes of SHA-256 become 16 lowercase hex digits.
        /// </summary>
        private static string GetPathHash(string sourcePath)
        {
            string normalized = NormalizePath(sourcePath).ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
                var sb = new StringBuilder(16);
                for (int i = 0; i < 8 && i < bytes.Length; ++i)
                    sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
