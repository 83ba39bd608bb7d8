using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Chaos.NaCl;

namespace QuavaRix
{
    /// <summary>
    /// Periodically fetches, verifies and compares the signed manifest. Nothing in a manifest is
    /// acted on until its key is known to be unrevoked, is the configured trusted key, and its
    /// signature verifies.
    /// </summary>
    public class ManifestSync
    {
        private readonly DordaRioConfig _config;
        private readonly string _modsRoot;
        private readonly InstallService _installer;
        private Timer _timer;
        /// <summary>
        /// Counts failed runs in a row. The next successful run clears it, so the recovery message
        /// can say how many runs failed.
        /// </summary>
        private int _consecutiveFailures;

        public ManifestSync(DordaRioConfig config, string modsRoot)
        {
            _config = config;
            _modsRoot = modsRoot;
            _installer = new InstallService(config, modsRoot);
        }

        public void TriggerOnce() { SafeRunOnce(); }

        public void Start()
        {
            // The first run comes 30 s after Start, then one every interval. The 60 s floor
            // matches the clamp in DordaRioConfig.Load.
            var interval = Math.Max(60, _config.SyncIntervalSeconds);
            _timer = new Timer(_ => SafeRunOnce(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(interval));
        }

        public void Stop()
        {
            // Dispose does not wait for a callback that is already running.
            try { if (_timer != null) _timer.Dispose(); } catch { }
            _timer = null;
        }

        private void SafeRunOnce()
        {
            try
            {
                RunOnce();
                if (_consecutiveFailures > 0)
                {
                    Log.Out("[DordaRio] Manifest sync recovered after " + _consecutiveFailures + " failure(s).");
                    _consecutiveFailures = 0;
                }
            }
            catch (Exception e)
            {
                _consecutiveFailures++;
                // Log the first three, then every 10th, so a persistent failure doesn't flood.
                if (_consecutiveFailures <= 3 || _consecutiveFailures % 10 == 0)
                    Log.Warning("[DordaRio] Manifest sync failed (" + _consecutiveFailures + "x): " + e.Message);
            }
        }

        /// <summary>
        /// The core sync loop:
        ///   1. GET /api/v1/servers/{slug}/manifest (or /manifest/{version} when pinned)
        ///   2. GET /api/v1/keys/{keyId} (fetch the public key; it must be the trusted one)
        ///   3. Verify the manifest's own ed25519 signature over the
        ///      canonical bytes of the manifest minus its signature field.
        ///   4. Compare against the local Mods/ tree (file existence).
        ///   5. Log the state, optionally trigger InstallService.Run.
        /// </summary>
        private void RunOnce()
        {
            var apiUrl = _config.ApiUrl.TrimEnd('/');
            string manifestUrl;
            // The pinned URL is used only when install is on. With install off, the floating
            // manifest is fetched even if a pin is set.
            if (_config.Install && _config.InstallPolicy == "pinned" && !string.IsNullOrEmpty(_config.PinnedVersion))
            {
                // Pinned policy — request the manifest for an exact version.
                // The cloud returns the signed envelope for THAT shipment, so
                // the apply path below is uniform across policies.
                manifestUrl = apiUrl + "/api/v1/servers/" + _config.Slug + "/manifest/" +
                              Uri.EscapeDataString(_config.PinnedVersion);
            }
            else
            {
                manifestUrl = apiUrl + "/api/v1/servers/" + _config.Slug + "/manifest";
            }
            var manifestJson = HttpGet(manifestUrl);
            var manifest = JsonTree.Parse(manifestJson);

            var name = manifest["name"].AsString();
            var version = manifest["version"].AsString();
            // These lookups throw if a field is missing or is not a string. SafeRunOnce then
            // counts the run as a failure.
            var keyId = manifest["signature"]["publicKeyId"].AsString();
            var sigValue = manifest["signature"]["value"].AsString();

            var keyJson = HttpGet(apiUrl + "/api/v1/keys/" + Uri.EscapeDataString(keyId));
            var key = JsonTree.Parse(keyJson);
            var publicKeyB64 = key["publicKey"].AsString();
            var revokedAt = key["revokedAt"].AsStringOrNull();

            // A revoked key ends the run before verification, so no state is reported and nothing
            // is installed.
            if (revokedAt != null)
            {
                Log.Warning("[DordaRio] Manifest sync: key '" + keyId + "' was revoked at " + revokedAt + ". " +
                            "Refusing to trust manifest until publisher rotates.");
                return;
            }

            // The cloud's copy of the key proves nothing on its own: only the operator's configured
            // key is trusted.
            if (publicKeyB64 != _config.TrustedPublicKey)
            {
                Log.Error("[DordaRio] Manifest sync: key '" + keyId + "' is not the trustedPublicKey in dordario-config.json. " +
                          "Refusing to trust manifest.");
                return;
            }

            // Verify manifest signature.
            bool sigValid;
            try
            {
                sigValid = VerifyManifestSignature(manifest, publicKeyB64, sigValue);
            }
            catch (Exception ex)
            {
                Log.Error("[DordaRio] Manifest sync: verify threw — " + ex.Message + ". Refusing to trust manifest.");
                return;
            }

            if (!sigValid)
            {
                Log.Error("[DordaRio] Manifest sync: signature did NOT verify for " + name + " v" + version + " " +
                          "(key " + keyId + "). Either the manifest was tampered with or the cloud's key/signing " +
                          "path drifted. Refusing to trust.");
                return;
            }

            // The file list is read only after the signature has verified.
            var files = manifest["files"].AsArray();
            var total = files.Count;
            var missingLocal = 0;
            var missingBytes = 0L;
            var totalBytes = 0L;

            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                var relPath = f["path"].AsString();
                // Drift is judged by file existence alone, so a file that is present with a
                // different size still counts as present.
                var size = (long)f["size"].AsNumber();
                totalBytes += size;

                var localPath = Path.Combine(_modsRoot, relPath.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(localPath))
                {
                    missingLocal++;
                    missingBytes += size;
                }
            }

            // Example: with 10 files, 0 missing is "in sync", 10 missing is "not installed" and 3
            // missing is "drift". An empty file list counts as "in sync".
            var state = missingLocal == 0 ? "in sync"
                      : (missingLocal == total ? "not installed" : "drift");
            // Install off always reports manual, whatever the policy value.
            var mode = !_config.Install ? "manual" : (string.IsNullOrEmpty(_config.InstallPolicy) ? "auto" : _config.InstallPolicy);

            // Surface current state for the status block (which reads dordario-status.json).
            InstallState.ReportSync(name, version, total, missingLocal, mode);

            Log.Out("[DordaRio] Manifest sync: " + name + " v" + version + " - " + total + " files (" + FormatBytes(totalBytes) + "), " +
                    missingLocal + " missing locally (" + FormatBytes(missingBytes) + "), state=" + state +
                    ", key=" + keyId + ", sig=VERIFIED");

            if (!_config.Install)
            {
                if (state != "in sync")
                    Log.Out("[DordaRio] Manifest sync: install disabled in config (install=false). " +
                            "Set install=true in dordario-config.json to enable auto-install of missing/changed files.");
                return;
            }

            if (_config.InstallPolicy == "manual")
            {
                if (state != "in sync")
                    Log.Out("[DordaRio] Manifest sync: installPolicy=manual — logging drift only, not installing. " +
                            "Change to 'auto' or 'pinned' to enable installs.");
                return;
            }

            // Both 'auto' and 'pinned' flow into the same apply path — the
            // distinction lives in which manifest URL was fetched above.
            // (In 'auto' we request the floating /manifest endpoint; in
            // 'pinned' we request /manifest/{version} for the specific version.)
            if (state != "in sync")
            {
                // The installer runs only when at least one file is missing. A restart is
                // scheduled only if it reports applied files and a countdown is configured.
                var applied = _installer.Run(manifest, name, version, _config.DryRun);
                // If the install reports it applied files, optionally restart
                // the server so mods load cleanly.
                if (applied && _config.RestartAfterInstallSec > 0)
                    RestartScheduler.Schedule(_config.RestartAfterInstallSec, name + " v" + version + " install");
            }
        }

        private static string HttpGet(string url)
        {
            // Enables TLS 1.0 to 1.2 for the process before each request. If the runtime rejects
            // the setting, it keeps its default.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Covers connecting and getting the response. Reading the body is governed by
            // ReadWriteTimeout instead.
            req.Timeout = 15000;
            req.UserAgent = "QuavaRix/" + Plugin.Version + " (ManifestSync)";
            req.Accept = "application/json, text/plain";

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                var code = (int)resp.StatusCode;
                if (code >= 400)
                    throw new Exception("HTTP " + code + " " + resp.StatusDescription + " from " + url);
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Verify the manifest's self-signature:
        ///   - re-serialize the manifest minus the signature field canonically
        ///   - ed25519-verify with the publicKey bytes
        /// Undecodable keys or signatures count as a failed verification.
        /// </summary>
        private static bool VerifyManifestSignature(JsonTree manifest, string publicKeyB64, string sigValueHex)
        {
            // Build a copy of the manifest cast as an object minus the signature field.
            var objFields = new Dictionary<string, JsonTree>();
            // The signature was made over the manifest without its own signature field, so only
            // that field is dropped before encoding. Any other change to the encoded bytes makes
            // verification fail.
            foreach (var kv in manifest.AsObject())
            {
                if (kv.Key == "signature") continue;
                objFields[kv.Key] = kv.Value;
            }

            var canonical = CanonicalJson.Encode(JsonTree.Object(objFields));
            byte[] publicKey;
            byte[] sig;
            try
            {
                publicKey = Convert.FromBase64String(publicKeyB64);
                sig = HexDecode(sigValueHex);
            }
            catch
            {
                return false;
            }
            // Ed25519 keys are 32 bytes and signatures 64 bytes, which is 128 hex characters.
            // Other lengths are rejected before Verify is called.
            if (publicKey.Length != 32 || sig.Length != 64) return false;
            try
            {
                return Ed25519.Verify(sig, canonical, publicKey);
            }
            catch
            {
                return false;
            }
        }

        private static byte[] HexDecode(string hex)
        {
            // Example: "0aFF" gives {0x0A, 0xFF}. Null input, odd length or a non-hex character
            // throws FormatException, which the caller treats as a failed verification.
            if (hex == null || hex.Length % 2 != 0) throw new FormatException("hex string must have even length");
            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                var hi = HexNibble(hex[2 * i]);
                var lo = HexNibble(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) throw new FormatException("hex string has non-hex char");
                bytes[i] = (byte)((hi << 4) | lo);
            }
            return bytes;
        }

        private static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        private static string FormatBytes(long n)
        {
            // Uses binary units: 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB".
            if (n < 1024) return n + " B";
            if (n < 1024 * 1024) return (n / 1024.0).ToString("F1") + " KB";
            if (n < 1024L * 1024 * 1024) return (n / (1024.0 * 1024.0)).ToString("F1") + " MB";
            return (n / (1024.0 * 1024.0 * 1024.0)).ToString("F2") + " GB";
        }
    }
}
