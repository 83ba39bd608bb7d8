using System;
using System.IO;

namespace QuavaRix
{
    /// <summary>
    /// Settings read from dordario-config.json. Load returns null, never a partial config, when
    /// reading fails or a required value is missing.
    /// </summary>
    public class DordaRioConfig
    {
        public string ApiUrl { get; set; }
        public string Slug { get; set; }
        public string Token { get; set; }
        /// <summary>
        /// Heartbeat period in seconds. Load keeps it at 30 or more.
        /// </summary>
        public int IntervalSeconds { get; set; }

        // Manifest sync fields
        public int SyncIntervalSeconds { get; set; }

        /// <summary>
        /// Master switch for downloading + applying packs from the cloud.
        /// Defaults to false — Server Tools is a monitor by default; the
        /// operator must explicitly opt in to auto-install.
        /// When false, the sync loop still verifies + logs drift but never
        /// writes to Mods/.
        /// </summary>
        public bool Install { get; set; }

        /// <summary>
        /// Install policy — what to do when a new manifest version lands:
        ///   "auto"   → always pull the latest signed version (default)
        ///   "pinned" → only apply the version named in pinnedVersion;
        ///              ignore newer ones until the operator updates the pin
        ///   "manual" → never auto-apply; log drift only.
        /// </summary>
        public string InstallPolicy { get; set; }

        /// <summary>
        /// When installPolicy="pinned", the version string the operator wants
        /// to stay on (e.g. "1.0.14"). Empty = no pin.
        /// </summary>
        public string PinnedVersion { get; set; }

        /// <summary>
        /// Dry-run mode — when true the install service computes what it
        /// WOULD have done, but doesn't touch Mods/.
        /// </summary>
        public bool DryRun { get; set; }

        /// <summary>
        /// Seconds of player countdown before a restart after an applied
        /// install (0 = no restart, capped at 1800).
        /// </summary>
        public int RestartAfterInstallSec { get; set; }

        /// <summary>
        /// Cache strategy for installs: "auto", "hardlink" or "copy".
        /// </summary>
        public string CacheStrategy { get; set; }

        /// <summary>
        /// The publisher's Ed25519 public key (base64). A manifest is trusted only when the cloud
        /// names this key; empty trusts none.
        /// </summary>
        public string TrustedPublicKey { get; set; }

        public static DordaRioConfig Load(string path)
        {
            try
            {
                var raw = JsonParser.ParseObject(File.ReadAllText(path));

                // Every absent key takes its default here. apiUrl also falls back when it is
                // present but empty.
                var c = new DordaRioConfig
                {
                    ApiUrl = raw.TryGetValue("apiUrl", out var u) && !string.IsNullOrEmpty(u) ? u : "https://modsync.example",
                    Slug = raw.TryGetValue("slug", out var s) ? s : "",
                    Token = raw.TryGetValue("token", out var t) ? t : "",
                    IntervalSeconds = 60,
                    SyncIntervalSeconds = 300,
                    Install = false,                // safe default — opt-in
                    InstallPolicy = "auto",
                    PinnedVersion = "",
                    DryRun = false,
                    RestartAfterInstallSec = 0,
                    CacheStrategy = "auto",
                    TrustedPublicKey = raw.TryGetValue("trustedPublicKey", out var k) && k != null ? k.Trim() : ""
                };

                // Raw values arrive as strings, so numbers and booleans are converted here. Zero,
                // negatives and non-numbers keep the default of 60, while a value of 10 is raised
                // to 30.
                if (raw.TryGetValue("intervalSeconds", out var interval))
                {
                    int v;
                    if (int.TryParse(interval, out v) && v > 0)
                        c.IntervalSeconds = Math.Max(30, v);
                }

                // Same rule with a 60 s floor: 20 becomes 60, and 0 keeps the default of 300.
                if (raw.TryGetValue("syncIntervalSeconds", out var syncInterval))
                {
                    int v;
                    if (int.TryParse(syncInterval, out v) && v > 0)
                        c.SyncIntervalSeconds = Math.Max(60, v);
                }

                // Only "true", in any case, turns install on. Values such as "yes" or "1" turn it
                // off.
                if (raw.TryGetValue("install", out var inst))
                    c.Install = string.Equals(inst, "true", StringComparison.OrdinalIgnoreCase);

                // Matched case-insensitively and stored in lowercase, because ManifestSync
                // compares the policy against exact lowercase strings.
                if (raw.TryGetValue("installPolicy", out var pol) && !string.IsNullOrEmpty(pol))
                {
                    var p = pol.ToLowerInvariant();
                    if (p == "auto" || p == "pinned" || p == "manual")
                        c.InstallPolicy = p;
                    else
                        Log.Warning("[DordaRio] Unknown installPolicy '" + pol + "', falling back to 'auto'. Expected one of: auto, pinned, manual.");
                }

                if (raw.TryGetValue("pinnedVersion", out var pin) && !string.IsNullOrEmpty(pin))
                    c.PinnedVersion = pin;

                if (raw.TryGetValue("dryRun", out var dr))
                    c.DryRun = string.Equals(dr, "true", StringComparison.OrdinalIgnoreCase);

                // 0 disables the restart. Values above 1800 are cut to 1800, and negatives keep
                // the default of 0.
                if (raw.TryGetValue("restartAfterInstallSec", out var restart))
                {
                    int v;
                    if (int.TryParse(restart, out v) && v >= 0)
                        c.RestartAfterInstallSec = Math.Min(1800, v);
                }

                if (raw.TryGetValue("cacheStrategy", out var cache) && !string.IsNullOrEmpty(cache))
                {
                    var cs = cache.ToLowerInvariant();
                    if (cs == "auto" || cs == "hardlink" || cs == "copy")
                        c.CacheStrategy = cs;
                    else
                        Log.Warning("[DordaRio] Unknown cacheStrategy '" + cache + "', falling back to 'auto'. Expected one of: auto, hardlink, copy.");
                }

                // Cross-field validation.
                if (c.InstallPolicy == "pinned" && string.IsNullOrEmpty(c.PinnedVersion))
                {
                    Log.Warning("[DordaRio] installPolicy=pinned but pinnedVersion is empty. Treating as manual (no installs) until a version is set.");
                    // Without this, ManifestSync would fall back to the floating manifest and
                    // still install it, since it only stops for "manual".
                    c.InstallPolicy = "manual";
                }

                // Checked after the defaults are applied, so an absent key and an empty value both
                // fail here.
                if (string.IsNullOrEmpty(c.Slug))
                {
                    Log.Error("[DordaRio] Config missing required 'slug'. Heartbeats disabled.");
                    return null;
                }
                if (string.IsNullOrEmpty(c.Token))
                {
                    Log.Error("[DordaRio] Config missing required 'token'. Heartbeats disabled.");
                    return null;
                }

                // Detect the un-edited example config + refuse to start so a fresh install
                // doesn't sit forever "failing to heartbeat" with no clear next step.
                if (c.Slug == "your-server-slug" || c.Token == "pr_replace-this-with-your-api-token")
                {
                    Log.Error("[DordaRio] ⚠ Config still contains PLACEHOLDER values from the .example template. Edit " + path + " with your real slug + API token from https://modsync.example/account/servers (the slug appears under 'My Servers'; mint a token at /account/tokens). Heartbeats disabled until edited.");
                    return null;
                }

                return c;
            }
            catch (Exception ex)
            {
                // Any read or parse error also yields null, which the caller treats as disabled.
                Log.Error("[DordaRio] Failed to load config from " + path + ": " + ex.Message);
                return null;
            }
        }
    }
}
