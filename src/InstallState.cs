/*
 * Holds the process-wide install and sync status in one snapshot and mirrors each change to a JSON
 * status file. The Report methods change fields under a single lock and then rewrite the file
 * while still holding it. Read hands out copies, so callers never see a half-updated snapshot. The
 * JSON is written by hand, with string escaping, into a temp file that then replaces the target.
 */
using System;
using System.IO;
using System.Text;

namespace QuavaRix
{
    /// <summary>
    /// Server-tools install state file. Use ReportSync / ReportInstallSuccess
    /// / ReportInstalling to mutate state; each change is persisted to the
    /// status file atomically via a temp file and rename.
    /// </summary>
    public static class InstallState
    {
        /// <summary>
        /// Guards _current and the file write together, so a written file always matches one
        /// finished update.
        /// </summary>
        private static readonly object _lock = new object();
        private static Snapshot _current = new Snapshot();

        /// <summary>
        /// Null or empty disables persistence. State is still kept in memory.
        /// </summary>
        public static string StatusFilePath { get; set; }

        public static Snapshot Read()
        {
            // Returns a copy, so callers can keep it without holding the lock or seeing later
            // changes.
            lock (_lock) { return _current.Clone(); }
        }

        /// <summary>
        /// Only called from inside lock(_lock) by the Report methods. Write errors are logged and
        /// never thrown back to them.
        /// </summary>
        private static void WriteStatusFile()
        {
            string path = StatusFilePath;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var sb = new StringBuilder();
                sb.Append('{');
                AppendJsonField(sb, "installedPackSlug", _current.InstalledPackSlug, first: true);
                AppendJsonField(sb, "installedVersion", _current.InstalledVersion);
                sb.Append(",\"installedFileCount\":");
                // A nullable count is written as a bare number or as JSON null, without quotes.
                sb.Append(_current.InstalledFileCount.HasValue ? _current.InstalledFileCount.Value.ToString() : "null");
                AppendJsonField(sb, "syncState", _current.SyncState);
                AppendJsonField(sb, "installPolicy", _current.InstallPolicy);
                // The "o" round-trip format keeps full precision and the UTC marker.
                AppendJsonField(sb, "lastSyncAt", _current.LastSyncAt.HasValue ? _current.LastSyncAt.Value.ToString("o") : null);
                AppendJsonField(sb, "writtenAt", DateTime.UtcNow.ToString("o"));
                sb.Append('}');

                // The full JSON goes to a temp file first. The target is only deleted and replaced
                // once that write has succeeded.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Log.Warning("[DordaRio] InstallState: status file write failed: " + e.Message);
            }
        }

        private static void AppendJsonField(StringBuilder sb, string key, string value, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('"').Append(key).Append("\":");
            if (value == null) { sb.Append("null"); return; }
            sb.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public class Snapshot
        {
            public string InstalledPackSlug;
            public string InstalledVersion;
            public int? InstalledFileCount;
            public string SyncState;
            public string InstallPolicy;
            public DateTime? LastSyncAt;

            /// <summary>
            /// Field-by-field copy. All fields are strings or nullable values, so the copy shares
            /// no mutable data.
            /// </summary>
            public Snapshot Clone()
            {
                return new Snapshot
                {
                    InstalledPackSlug = InstalledPackSlug,
                    InstalledVersion = InstalledVersion,
                    InstalledFileCount = InstalledFileCount,
                    SyncState = SyncState,
                    InstallPolicy = InstallPolicy,
                    LastSyncAt = LastSyncAt,
                };
            }
        }

        public static void ReportSync(string packSlug, string version, int totalFileCount, int missingFileCount, string installPolicy)
        {
            lock (_lock)
            {
                _current.InstalledPackSlug = packSlug;
                // All present means in_sync and records the version and count. For example, 10
                // total and 10 missing gives not_installed, while 3 missing gives drift. A 0/0
                // pack counts as in_sync because this branch is checked first.
                if (missingFileCount == 0)
                {
                    _current.InstalledVersion = version;
                    _current.InstalledFileCount = totalFileCount;
                    _current.SyncState = "in_sync";
                }
                else if (missingFileCount == totalFileCount)
                {
                    // not_installed and drift leave the previously recorded version and count
                    // unchanged.
                    _current.SyncState = "not_installed";
                }
                else
                {
                    _current.SyncState = "drift";
                }
                _current.InstallPolicy = installPolicy;
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }

        /// <summary>Marks the install as in-flight. Pairs with
        /// ReportInstallSuccess at the end.</summary>
        public static void ReportInstalling(string packSlug, string version)
        {
            lock (_lock)
            {
                _current.InstalledPackSlug = packSlug;
                // Only the slug, state and time change here. The recorded version stays the
                // previous one until ReportInstallSuccess.
                _current.SyncState = "installing";
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }

        /// <summary>
        /// Marks the install as successful AND records the installed version
        /// and file count.
        /// </summary>
        public static void ReportInstallSuccess(string packSlug, string version, int fileCount)
        {
            lock (_lock)
            {
                // Sets every install field at once under the lock, so no reader sees the new
                // version without its count.
                _current.InstalledPackSlug = packSlug;
                _current.InstalledVersion = version;
                _current.InstalledFileCount = fileCount;
                _current.SyncState = "in_sync";
                _current.LastSyncAt = DateTime.UtcNow;
                WriteStatusFile();
            }
        }
    }
}
