using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// 7 Days to Die dedicated server plugin (also discovered by 7DtD as a "Mod"
    /// because it lives under Mods/). Implements IModApi so the engine
    /// auto-invokes InitMod after assemblies are loaded.
    ///
    /// Two responsibilities:
    ///   1. Heartbeat: POST to /api/v1/servers/{slug}/heartbeat every
    ///      intervalSeconds.
    ///   2. Manifest sync: every syncIntervalSeconds (300s default), fetch the
    ///      signed manifest, fetch the publisher public key, VERIFY the manifest
    ///      signature, log drift against the local Mods/ tree and, when enabled
    ///      in config, install the pack.
    /// </summary>
    public class Plugin : IModApi
    {
        /// <summary>
        /// Sent in every User-Agent and heartbeat. ModInfo.xml carries the same version.
        /// </summary>
        public const string Version = "0.8.2";

        private static HeartbeatService _heartbeat;
        private static ManifestSync _manifestSync;

        /// <summary>
        /// Config stays null unless Load succeeded. ManifestSync stays null when no Mods root is
        /// found.
        /// </summary>
        public static DordaRioConfig Config { get; private set; }
        public static ManifestSync ManifestSync { get { return _manifestSync; } }
        public static string ModsRoot { get; private set; }

        public void InitMod(Mod mod)
        {
            try
            {
                Log.Out("[DordaRio] Server tools loading...");

                // The engine passes us a Mod object whose Path points at our
                // folder. If that path is null/empty, fall back to our own
                // assembly's directory.
                var modPath = mod != null ? mod.Path : null;
                // Fallback example: an assembly in <mod>/Harmony resolves to <mod>.
                if (string.IsNullOrEmpty(modPath))
                {
                    modPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // If the assembly sits in a 'Harmony' subfolder (legacy drop-in
                    // install), step up one level to the mod folder.
                    if (modPath != null && Path.GetFileName(modPath) == "Harmony")
                        modPath = Path.GetDirectoryName(modPath);
                }
                if (string.IsNullOrEmpty(modPath))
                {
                    Log.Error("[DordaRio] Could not resolve mod path. Heartbeats disabled.");
                    return;
                }

                // Shutdown diagnostic: check how the previous boot ended, then
                // arm tracking for this boot.
                ShutdownTracker.CheckAndArm(modPath);

                var configPath = Path.Combine(modPath, "dordario-config.json");
                // On a first run the template is copied and the method returns without loading it,
                // so the operator must edit the file and restart. The copy never overwrites an
                // existing file.
                if (!File.Exists(configPath))
                {
                    var tplPath = configPath + ".example";
                    if (File.Exists(tplPath))
                    {
                        try
                        {
                            File.Copy(tplPath, configPath, false);
                            Log.Warning("[DordaRio] ⚠ NEW INSTALL — created " + configPath + " from the .example template. " +
                                        "It contains PLACEHOLDER values. Edit it with your real slug + API token from " +
                                        "https://modsync.example/account/servers, then restart 7DTD. Heartbeats disabled until edited.");
                        }
                        catch (Exception copyEx)
                        {
                            Log.Error("[DordaRio] Could not auto-create " + configPath + " from .example: " + copyEx.Message +
                                      ". Copy " + Path.GetFileName(tplPath) + " to " + Path.GetFileName(configPath) + " manually and edit it.");
                        }
                    }
                    else
                    {
                        Log.Warning("[DordaRio] No config at " + configPath + " and no .example template to copy from. " +
                                    "Re-download the mod from https://modsync.example or create dordario-config.json " +
                                    "by hand with slug + token. Heartbeats disabled until then.");
                    }
                    return;
                }

                var config = DordaRioConfig.Load(configPath);
                // Load has already logged its reason before returning null.
                if (config == null) return;

                Config = config;

                // Wire install-state reporting to dordario-status.json in our
                // mod folder so the server's status block can read it.
                InstallState.StatusFilePath = Path.Combine(modPath, "dordario-status.json");

                // Capture the main-thread sync context for the restart scheduler.
                // InitMod runs on the main thread; Timer-thread post routes console
                // commands through it.
                RestartScheduler.MainContext = SynchronizationContext.Current;

                // StatusFilePath and MainContext are set before any timer starts, so no sync or
                // restart step can see them unset.
                _heartbeat = new HeartbeatService(config);
                _heartbeat.Start();
                Log.Out("[DordaRio] Heartbeats enabled — slug=" + config.Slug + ", interval=" + config.IntervalSeconds + "s, target=" + config.ApiUrl);

                // Resolve the server's Mods/ folder. We're at <game>/Mods/QuavaRix/,
                // so up two = <game>. If we're not in a normal Mods/ layout, fall back
                // to Mods/ beside or above the app base directory.
                var modsRoot = ResolveModsRoot(modPath);
                // Heartbeats keep running when the Mods root is missing; only manifest sync is
                // skipped.
                if (string.IsNullOrEmpty(modsRoot))
                {
                    Log.Warning("[DordaRio] Could not resolve server Mods/ root. Manifest sync disabled.");
                }
                else
                {
                    ModsRoot = modsRoot;

                    _manifestSync = new ManifestSync(config, modsRoot);
                    _manifestSync.Start();

                    // The pin is shown only for the pinned policy, for example "install=on
                    // (policy=pinned:1.0.14)".
                    var modeStr = !config.Install
                        ? "install=off (detection only)"
                        : config.DryRun
                            ? "install=DRY-RUN (policy=" + (config.InstallPolicy ?? "auto") + (config.InstallPolicy == "pinned" ? ":" + config.PinnedVersion : "") + ")"
                            : "install=on (policy=" + (config.InstallPolicy ?? "auto") + (config.InstallPolicy == "pinned" ? ":" + config.PinnedVersion : "") + ")";
                    // Logs the same 60 s floor that ManifestSync.Start applies.
                    Log.Out("[DordaRio] Manifest sync enabled — modsRoot=" + modsRoot + ", interval=" + Math.Max(60, config.SyncIntervalSeconds) + "s, " + modeStr);
                }
            }
            catch (Exception ex)
            {
                Log.Error("[DordaRio] Init failed: " + ex);
            }
        }

        private static string ResolveModsRoot(string ourModPath)
        {
            // Walk up from <game>/Mods/QuavaRix → <game>/. Then
            // look for Mods/ there. If not found, try Mods/ beside or above
            // the app base directory.
            try
            {
                // Example: <game>/Mods/QuavaRix gives <game>, so the first candidate is
                // <game>/Mods. Candidates are tried in order, and the first that exists is
                // returned as a full path.
                var dir = Path.GetFullPath(Path.Combine(ourModPath, "..", ".."));
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var candidates = new[]
                {
                    Path.Combine(dir, "Mods"),
                    Path.Combine(baseDir, "Mods"),
                    Path.Combine(baseDir, "..", "Mods")
                };
                foreach (var c in candidates)
                {
                    try { if (Directory.Exists(c)) return Path.GetFullPath(c); } catch { }
                }
            }
            catch { }
            // Null means no candidate exists or a path was invalid. InitMod then disables only
            // manifest sync.
            return null;
        }
    }
}
