/*
 * Brings the local mods folder in line with a pack manifest by diffing it, staging the changed
 * files, installing them with backups, and rolling back on failure. Run admits one install at a
 * time and puts a failing pack@version into a growing backoff. RunInner works in order:
 * hash-compare every manifest file, then fetch missing blobs into the BlobCache, then move the
 * originals into a timestamped backup and materialize the new content from the cache, then report
 * state and garbage-collect the cache. Downloads are addressed by sha256 and checked against that
 * hash before the cache accepts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// Server-side, write-capable sync. Brings the local /Mods folder to the
    /// pack's declared state. Drops new files, overwrites changed ones, and
    /// leaves unrelated files alone. Originals are backed up before any
    /// overwrite so a failed install can be rolled back.
    /// </summary>
    public class InstallService
    {
        private readonly DordaRioConfig _config;
        private readonly string _modsRoot;
        /// <summary>
        /// Reentrancy flag: 0 means idle and 1 means an install is running. It is flipped only
        /// through Interlocked in Run.
        /// </summary>
        private int _running;
        private readonly BlobCache _cache;

        /// <summary>
        /// Keyed by "pack@version". There is no lock here; every read and write happens inside Run
        /// while the _running flag is held.
        /// </summary>
        private readonly Dictionary<string, BackoffState> _backoff = new Dictionary<string, BackoffState>();

        public InstallService(DordaRioConfig config, string modsRoot)
        {
            _config = config;
            _modsRoot = modsRoot;

            BlobCache.Mode cacheMode;
            // A null strategy counts as "auto", and matching ignores case. Any value other than
            // "hardlink" or "copy" also falls through to Auto.
            string cacheKnob = (config.CacheStrategy ?? "auto").ToLowerInvariant();
            if (cacheKnob == "hardlink")  cacheMode = BlobCache.Mode.ForceHardLink;
            else if (cacheKnob == "copy") cacheMode = BlobCache.Mode.ForceCopy;
            else                           cacheMode = BlobCache.Mode.Auto;

            _cache = new BlobCache(modsRoot, cacheMode);
        }

        public bool Run(JsonTree manifest, string packName, string version, bool dryRun)
        {
            // Atomically claims the flag. A second caller sees 1 and returns false at once instead
            // of waiting.
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            {
                Log.Out("[DordaRio] Install: another install already in flight, skipping this tick.");
                return false;
            }
            try
            {
                string key = packName + "@" + version;
                int retryInSec;
                if (IsInBackoff(key, out retryInSec))
                {
                    Log.Out("[DordaRio] Install: " + key + " is in backoff after a recent failure, retrying in ~" + retryInSec + "s.");
                    return false;
                }
                // On its own failure paths RunInner records the failure itself, so only success
                // touches the backoff here. A false result with no exception, such as nothing to
                // install, leaves any existing entry alone.
                bool ok = RunInner(manifest, packName, version, dryRun);
                if (ok) _backoff.Remove(key);
                return ok;
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: unexpected failure: " + e);
                // Covers exceptions that escape RunInner, such as an out-of-root manifest path or
                // a hashing error during the diff.
                RecordFailure(packName + "@" + version);
                return false;
            }
            finally
            {
                // The finally block releases the flag on every exit, so a thrown install never
                // blocks later ticks.
                Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Delays roughly double from one minute and stop at one hour. Every failure past the
        /// seventh reuses the last entry.
        /// </summary>
        private static readonly int[] BACKOFF_SCHEDULE_SEC = { 60, 120, 240, 480, 960, 1920, 3600 };

        private struct BackoffState { public int FailureCount; public long NextEligibleAtMs; }

        private bool IsInBackoff(string key, out int retryInSec)
        {
            BackoffState state;
            if (_backoff.TryGetValue(key, out state))
            {
                // The time in milliseconds from tick zero. It is compared against
                // NextEligibleAtMs, which RecordFailure computes the same way.
                long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (now < state.NextEligibleAtMs)
                {
                    // Rounds up so the log never says 0s while still waiting. For example, 1500 ms
                    // remaining becomes 2.
                    retryInSec = (int)Math.Ceiling((state.NextEligibleAtMs - now) / 1000.0);
                    return true;
                }
            }
            retryInSec = 0;
            return false;
        }

        private void RecordFailure(string key)
        {
            BackoffState state;
            // A missing key leaves state at its default, with count 0, so the first failure
            // becomes count 1.
            _backoff.TryGetValue(key, out state);
            state.FailureCount++;
            // The index is clamped to the table. Failure 1 gives index 0, a 60 s wait; failure 9
            // gives min(8,6)=6, a 3600 s wait.
            int idx = Math.Min(state.FailureCount - 1, BACKOFF_SCHEDULE_SEC.Length - 1);
            int nextSec = BACKOFF_SCHEDULE_SEC[idx];
            long nowMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            state.NextEligibleAtMs = nowMs + nextSec * 1000L;
            // BackoffState is a struct, so the modified copy has to be stored back into the
            // dictionary.
            _backoff[key] = state;
            Log.Warning("[DordaRio] Install: " + key + " failed (" + state.FailureCount + "x). Backing off " + nextSec + "s before retry.");
        }

        private bool RunInner(JsonTree manifest, string packName, string version, bool dryRun)
        {
            // Every entry must carry "path", "sha256" and "size". A missing field fails inside the
            // accessor and lands in Run's catch.
            var files = manifest["files"].AsArray();
            int count = files.Count;

            // ---------- diff ----------
            // Compute the per-file delta: any file that is missing locally or
            // whose sha256 differs from the manifest is scheduled for install.
            var diffList = new List<InstallStep>();
            long totalBytes = 0;
            for (int i = 0; i < count; i++)
            {
                JsonTree f = files[i];
                string relPath = NormalizePath(f["path"].AsString());
                string sha256 = f["sha256"].AsString();
                long expectedSize = (long)f["size"].AsNumber();
                // Throws InvalidDataException for paths that escape the mods root. That aborts the
                // whole run before anything is written.
                string local = ResolveUnderModsRoot(relPath);
                bool localExists = File.Exists(local);
                bool needsDownload;
                if (!localExists) needsDownload = true;
                else
                {
                    // An existing file is fully rehashed on every run. ToHex produces lowercase,
                    // and the compare ignores case, so uppercase manifest digests still match.
                    string localSha = ComputeSha256(local);
                    needsDownload = !string.Equals(localSha, sha256, StringComparison.OrdinalIgnoreCase);
                }
                if (needsDownload)
                {
                    diffList.Add(new InstallStep { RelPath = relPath, ExpectedHash = sha256, Size = expectedSize, FullPath = local });
                    totalBytes += expectedSize;
                }
            }

            // An up-to-date folder returns false without touching state or the cache.
            if (diffList.Count == 0) return false;

            // Dry run logs the total and at most five sample paths, then stops before creating any
            // directory.
            if (dryRun)
            {
                Log.Out("[DordaRio] Install (DRY-RUN): " + packName + " v" + version +
                    " — would install " + diffList.Count + " file(s) (" + FormatBytes(totalBytes) + "). Set dryRun=false to commit.");
                int show = Math.Min(diffList.Count, 5);
                for (int i = 0; i < show; i++)
                    Log.Out("[DordaRio] Install (DRY-RUN):   " + diffList[i].RelPath + " (" + FormatBytes(diffList[i].Size) + ")");
                if (diffList.Count > show) Log.Out("[DordaRio] Install (DRY-RUN):   ... and " + (diffList.Count - show) + " more.");
                return false;
            }

            Log.Out("[DordaRio] Install: " + packName + " v" + version + " — " + diffList.Count + " file(s) to install (" + FormatBytes(totalBytes) + ").");
            // Marks state as installing before any disk change. ReportInstallSuccess overwrites it
            // only when the install completes.
            InstallState.ReportInstalling(packName, version);

            // ---------- stage + backup paths ----------
            string stagingDir = Path.Combine(_modsRoot, ".dordario-staging", packName + "-" + version);
            // The second-resolution UTC stamp gives each attempt its own backup folder, so an
            // earlier backup is not mixed into this one.
            string backupDir = Path.Combine(_modsRoot, ".dordario-backup", packName + "-" + version + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"));

            // ---------- cache-aware download/stage ----------
            // Download to staging/<hash>.bin, verify the hash, then insert
            // into the cache.
            try
            {
                // Each attempt starts from an empty staging folder. The later File.Exists check
                // therefore only sees blobs written earlier in this same loop.
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(stagingDir);
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: failed to prepare staging dir: " + e.Message);
                RecordFailure(packName + "@" + version);
                return false;
            }

            int fromCache = 0, fromNetwork = 0;
            try
            {
                int doneCount = 0;
                foreach (InstallStep step in diffList)
                {
                    // A cache hit skips the network entirely. Install later materializes straight
                    // from the cache.
                    if (_cache.Has(step.ExpectedHash))
                    {
                        fromCache++;
                    }
                    else
                    {
                        string stagePath = Path.Combine(stagingDir, step.ExpectedHash + ".bin");
                        if (!File.Exists(stagePath))
                        {
                            // The body is hashed while it is written. A mismatch discards the
                            // whole staging folder and aborts before any mods file is touched.
                            string actualHash = DownloadFileAndHash(step.ExpectedHash, stagePath);
                            if (!string.Equals(actualHash, step.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                            {
                                Log.Error("[DordaRio] Install: sha256 MISMATCH for " + step.RelPath +
                                    " — expected " + step.ExpectedHash + ", got " + actualHash + ". Aborting.");
                                CleanupDir(stagingDir);
                                RecordFailure(packName + "@" + version);
                                return false;
                            }
                            // Only verified content enters the cache, keyed by its digest.
                            _cache.InsertFromStaging(step.ExpectedHash, stagePath);
                            fromNetwork++;
                        }
                    }
                    doneCount++;
                    // Progress is logged every 25 entries. For example, 60 steps log at 25 and 50,
                    // then the final summary.
                    if (doneCount % 25 == 0)
                        Log.Out("[DordaRio] Install: " + doneCount + "/" + diffList.Count + " files staged (" + fromCache + " from cache, " + fromNetwork + " downloaded).");
                }
                Log.Out("[DordaRio] Install: staging complete — " + fromCache + " from cache, " + fromNetwork + " downloaded.");
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: stage phase failed: " + e.Message);
                CleanupDir(stagingDir);
                RecordFailure(packName + "@" + version);
                return false;
            }

            // ---------- install ----------
            // Move each existing file into backup, then materialize the new
            // content from cache. If anything fails, remove the files that
            // had no original and reverse the backup before returning.
            var added = new List<string>();
            try
            {
                // The backup folder is created even when no original file exists to move into it.
                Directory.CreateDirectory(backupDir);
                foreach (InstallStep step in diffList)
                {
                    string dest = step.FullPath;
                    string destDir = Path.GetDirectoryName(dest);
                    // Creates missing parent folders for new files so that Materialize can write
                    // there.
                    if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                    // Backup original if it exists.
                    if (File.Exists(dest))
                    {
                        // The backup mirrors the file's relative path. TryRollback uses that
                        // layout to map each backup file back to its mods location.
                        string backupTarget = Path.Combine(backupDir, step.RelPath);
                        string backupTargetDir = Path.GetDirectoryName(backupTarget);
                        if (!string.IsNullOrEmpty(backupTargetDir)) Directory.CreateDirectory(backupTargetDir);
                        // Moving the original out leaves dest empty for Materialize. Files with no
                        // original are tracked in added so a failure can delete them.
                        File.Move(dest, backupTarget);
                    }
                    else added.Add(dest);

                    // Materialize. The cache entry exists for every diffList
                    // entry after staging, so this should always succeed.
                    bool matOk = _cache.Materialize(step.ExpectedHash, dest);
                    // A false result is turned into an exception so it takes the same rollback
                    // path as an I/O failure.
                    if (!matOk)
                    {
                        throw new Exception("BlobCache.Materialize returned false for " + step.RelPath + " (cache entry missing for " + step.ExpectedHash + ")");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("[DordaRio] Install: move-into-place failed: " + e.Message + ". Attempting rollback from " + backupDir);
                // Newly added files are deleted first. TryRollback then restores the originals
                // over whatever Materialize already wrote for overwritten paths.
                foreach (string path in added) try { File.Delete(path); } catch { }
                TryRollback(backupDir, _modsRoot);
                CleanupDir(stagingDir);
                RecordFailure(packName + "@" + version);
                return false;
            }

            // ---------- record install state ----------
            CleanupDir(stagingDir);

            // Records the full manifest file count, not just the number of files changed.
            InstallState.ReportInstallSuccess(packName, version, count);

            // ---------- cache GC ----------
            // Drop cache entries that the installed manifest no longer references.
            int gcRemoved;
            long gcFreedBytes;
            // The keep set comes from the entire manifest, not just this diff, so unchanged files
            // keep their cache entries. Digest matching ignores case.
            HashSet<string> keepDigests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++) keepDigests.Add(files[i]["sha256"].AsString());
            _cache.GcAgainst(keepDigests, out gcRemoved, out gcFreedBytes);
            if (gcRemoved > 0)
                Log.Out("[DordaRio] Install: cache GC freed " + gcRemoved + " entries (" + FormatBytes(gcFreedBytes) + ").");

            Log.Out("[DordaRio] Install: " + packName + " v" + version + " — installed " + diffList.Count + " file(s), " + FormatBytes(totalBytes) +
                " (" + fromCache + " from cache, " + fromNetwork + " downloaded). Backup at " + backupDir +
                ". RESTART REQUIRED for changes to take effect.");
            return true;
        }

        /// <summary>
        /// Streams the artifact body to disk while simultaneously hashing it.
        /// Returns the sha256 of what actually went to disk so the caller can
        /// reject mid-stream substitution.
        /// </summary>
        private string DownloadFileAndHash(string sha256, string destPath)
        {
            // The blob is fetched by digest from the configured API base. A trailing slash is
            // trimmed so the path has a single separator.
            string cdnUrl = _config.ApiUrl.TrimEnd('/') + "/api/v1/files/" + sha256;
            // This sets a process-wide protocol choice. A failure to set it is ignored and the
            // request still goes ahead.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
            catch { }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(cdnUrl);
            req.Method = "GET";
            // Timeout bounds getting the response (30 s). ReadWriteTimeout bounds each read of the
            // body stream (60 s).
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.UserAgent = "QuavaRix/" + Plugin.Version + " (Install)";
            req.AllowAutoRedirect = true;
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                int statusCode = (int)response.StatusCode;
                // An explicit status guard. With the exception the caller abandons the blob and
                // its partial file is left in staging.
                if (statusCode >= 400) throw new Exception("HTTP " + statusCode + " " + response.StatusDescription + " fetching " + sha256);
                using (Stream src = response.GetResponseStream())
                using (SHA256 sha = SHA256.Create())
                using (FileStream dst = File.Create(destPath))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // The same n bytes go to both the hasher and the file, so the digest
                        // describes exactly what is on disk.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        dst.Write(buf, 0, n);
                    }
                    // An empty final block completes the digest so sha.Hash can be read.
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    return ToHex(sha.Hash);
                }
            }
        }

        private static string ComputeSha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                // Hashes the whole file as a stream rather than loading it into memory.
                return ToHex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Two lowercase hex characters per byte. A 32-byte SHA-256 becomes 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var sb = new System.Text.StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        private static string NormalizePath(string relPath)
        {
            // Manifest paths use '/'. This converts them to the platform separator so backup paths
            // and the root check build the right folders.
            return relPath.Replace('/', Path.DirectorySeparatorChar);
        }

        private string ResolveUnderModsRoot(string relPath)
        {
            // An empty root is taken as the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(_modsRoot) ? "." : _modsRoot);
            // The trailing separator stops sibling folders from passing the prefix test. For
            // example, "/srv/Mods2/x" does not start with "/srv/Mods/".
            string rootWithSep = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relPath));
            // Backslash separators point to Windows paths, which are compared without case. Other
            // platforms compare exactly.
            StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (!full.StartsWith(rootWithSep, cmp))
                throw new InvalidDataException("Manifest path resolves outside the mods folder: " + relPath);
            // Returns the path built from the original root, not the full path used only for the
            // check.
            return Path.Combine(_modsRoot, relPath);
        }

        private struct InstallStep
        {
            public string RelPath;
            public string ExpectedHash;
            public long Size;
            public string FullPath;
        }

        /// <summary>
        /// Failures are logged as warnings and never thrown, so cleanup cannot hide the original
        /// error.
        /// </summary>
        private static void CleanupDir(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); }
            catch (Exception e) { Log.Warning("[DordaRio] Install: failed to clean " + path + ": " + e.Message); }
        }

        private static void TryRollback(string backupRoot, string modsRoot)
        {
            try
            {
                if (!Directory.Exists(backupRoot)) return;
                string[] backupFiles = Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories);
                foreach (string src in backupFiles)
                {
                    // Strips the backup prefix. For example, backupRoot + "\\a\\b.dll" becomes
                    // "a\\b.dll" and is restored at modsRoot\\a\\b.dll.
                    string rel = src.Substring(backupRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string dst = Path.Combine(modsRoot, rel);
                    string dstDir = Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
                    // The existing destination is removed first because File.Move does not
                    // overwrite an existing file.
                    if (File.Exists(dst)) File.Delete(dst);
                    File.Move(src, dst);
                }
                Log.Out("[DordaRio] Install: rollback completed from " + backupRoot);
            }
            catch (Exception e)
            {
                // Rollback stops at the first failing file. Files already moved stay restored and
                // the rest remain in the backup folder.
                Log.Error("[DordaRio] Install: rollback FAILED, server may be in an inconsistent state: " + e.Message);
            }
        }

        private static string FormatBytes(long n)
        {
            // Binary units. For example, 1536 gives "1.5 KB", and values from 1 GiB up use two
            // decimals.
            if (n < 1024L) return n + " B";
            if (n < 1024L * 1024) return (n / 1024.0).ToString("F1") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024)).ToString("F1") + " MB";
            return (n / (1024.0 * 1024 * 1024)).ToString("F2") + " GB";
        }
    }
}
