/*
 * Sends a heartbeat POST to the configured cloud API on a thread-pool timer. Start creates a
 * System.Threading.Timer that fires at once and then every IntervalSeconds, and each tick runs
 * SafeBeat. SafeBeat calls Beat and counts consecutive failures, so it can throttle warnings and
 * report a recovery once. Beat reads InstallState afresh, encodes it with CanonicalJson and sends
 * it with the configured bearer token. Any exception, an HTTP error status included, is caught in
 * SafeBeat and counted as a failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// Tells the cloud that this server is up: POST /api/v1/servers/{slug}/heartbeat at start and
    /// then every IntervalSeconds, with the mod version and the install state.
    /// </summary>
    public class HeartbeatService
    {
        private readonly DordaRioConfig _config;
        /// <summary>
        /// The field keeps the timer referenced for as long as the service lives.
        /// </summary>
        private Timer _timer;
        private int _consecutiveFailures;

        public HeartbeatService(DordaRioConfig config)
        {
            _config = config;
        }

        public void Start()
        {
            // A due time of TimeSpan.Zero runs the first beat right away on a pool thread, not
            // after one interval.
            _timer = new Timer(_ => SafeBeat(), null, TimeSpan.Zero, TimeSpan.FromSeconds(_config.IntervalSeconds));
        }

        private void SafeBeat()
        {
            try
            {
                Beat();
                // For example, three failed beats followed by a success log "recovered after 3
                // failure(s)" once and reset the count to 0.
                if (_consecutiveFailures > 0)
                {
                    Log.Out("[DordaRio] Heartbeat recovered after " + _consecutiveFailures + " failure(s).");
                    _consecutiveFailures = 0;
                }
            }
            catch (Exception e)
            {
                // With this count, failures 1, 2 and 3 are logged, 4 to 9 are silent, and then 10,
                // 20, 30 and so on are logged.
                _consecutiveFailures++;
                // Log the first three, then every 10th, so a persistent failure doesn't flood.
                if (_consecutiveFailures <= 3 || _consecutiveFailures % 10 == 0)
                    Log.Warning("[DordaRio] Heartbeat failed (" + _consecutiveFailures + "x): " + e.Message);
            }
        }

        private void Beat()
        {
            // Reading the state on each beat lets the body reflect the latest install rather than
            // the state at start.
            var state = InstallState.Read();
            // Every key is always sent; a value that is absent goes as JSON null, not as 0 or an
            // empty string. lastSyncAt uses the "o" round-trip form.
            var body = CanonicalJson.Encode(JsonTree.Object(new Dictionary<string, JsonTree>
            {
                { "modVersion", JsonTree.String(Plugin.Version) },
                { "installedPackSlug", StringOrNull(state.InstalledPackSlug) },
                { "installedVersion", StringOrNull(state.InstalledVersion) },
                { "installedFileCount", state.InstalledFileCount.HasValue ? JsonTree.Number(state.InstalledFileCount.Value) : JsonTree.Null() },
                { "syncState", StringOrNull(state.SyncState) },
                { "installPolicy", StringOrNull(state.InstallPolicy) },
                { "lastSyncAt", StringOrNull(state.LastSyncAt.HasValue ? state.LastSyncAt.Value.ToString("o") : null) },
            }));

            // This sets the process-wide protocols so HTTPS can use TLS 1.0 to 1.2. The empty
            // catch ignores a runtime that rejects the setting, which leaves its default.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }

            var req = (HttpWebRequest)WebRequest.Create(_config.ApiUrl.TrimEnd('/') + "/api/v1/servers/" + _config.Slug + "/heartbeat");
            req.Method = "POST";
            // The 15000 ms limit applies to both GetRequestStream and GetResponse.
            req.Timeout = 15000;
            req.UserAgent = "QuavaRix/" + Plugin.Version + " (Heartbeat)";
            req.ContentType = "application/json";
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + _config.Token;
            req.ContentLength = body.Length;
            using (var stream = req.GetRequestStream())
                stream.Write(body, 0, body.Length);
            // A status of 400 or more throws a WebException here.
            using (req.GetResponse()) { }
        }

        private static JsonTree StringOrNull(string value)
        {
            // A null value becomes JSON null, and an empty string stays an empty string.
            return value == null ? JsonTree.Null() : JsonTree.String(value);
        }
    }
}
