using System;
using System.IO;

namespace QuavaRix
{
    // ShutdownTracker — minimal crash-detection breadcrumb.
    //
    // On startup (CheckAndArm), it reads two sentinel files in the mod
    // folder:
    //   - dordario-previously-ran.flag (we wrote this prior startup)
    //   - dordario-clean-shutdown.flag (GameShutdown fired during the
    //     previous session)
    //
    // Decision table:
    //   no RAN flag       -> first-ever startup with this mod
    //   RAN, no SHUTDOWN  -> CRASHED previous session
    //   RAN + SHUTDOWN    -> GRACEFUL last session
    //
    // Always overwrites RAN, always deletes SHUTDOWN at the start of the
    // next session.
    public static class ShutdownTracker
    {
        private const string RAN_FLAG   = "dordario-previously-ran.flag";
        private const string CLEAN_FLAG = "dordario-clean-shutdown.flag";

        private static string _ranPath;
        private static string _cleanPath;

        public static void CheckAndArm(string modPath)
        {
            try
            {
                _ranPath   = Path.Combine(modPath, RAN_FLAG);
                _cleanPath = Path.Combine(modPath, CLEAN_FLAG);

                // Both checks happen before either file is touched, because the rewrite and delete
                // below would change the answer.
                bool ranBefore  = File.Exists(_ranPath);
                bool cleanBefore = File.Exists(_cleanPath);

                if (!ranBefore)
                {
                    Log.Out("[DordaRio] STARTUP: first run with this mod (no previous-run flag found). Crash detection arms now.");
                }
                else if (cleanBefore)
                {
                    Log.Out("[DordaRio] STARTUP: PREVIOUS SHUTDOWN: GRACEFUL.");
                }
                else
                {
                    Log.Warning("[DordaRio] ⚠ STARTUP: PREVIOUS SHUTDOWN: CRASHED — no clean-shutdown sentinel was written. " +
                                "Check nssm-stderr.log or the previous output_log_dedi__*.txt for the cause (mod conflict, OOM, native segfault, etc.).");
                }

                // RAN is rewritten every startup, so any later session that dies before
                // GameShutdown leaves RAN without CLEAN and reads as a crash.
                File.WriteAllText(_ranPath, DateTime.UtcNow.ToString("o"));
                if (cleanBefore)
                {
                    // CLEAN must not survive into this session, or a crash now would look graceful
                    // on the next startup. If this delete fails, that misreport can happen.
                    try { File.Delete(_cleanPath); } catch { /* best effort */ }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("[DordaRio] ShutdownTracker arm failed: " + ex.Message + ". Crash detection won't work this session.");
                // Returning here skips handler registration, so no clean marker is written at
                // shutdown and the next startup reports a crash.
                return;
            }

            try
            {
                // The method group is assigned to an explicit delegate type so it matches the
                // ref-parameter signature RegisterHandler expects.
                ModEvents.ModEventHandlerDelegate<ModEvents.SGameShutdownData> handler = WriteCleanShutdownFlag;
                ModEvents.GameShutdown.RegisterHandler(handler);
                Log.Out("[DordaRio] ShutdownTracker armed (GameShutdown handler registered).");
            }
            catch (Exception ex)
            {
                Log.Warning("[DordaRio] Could not register GameShutdown handler: " + ex.Message +
                            ". Crash detection won't work (every restart will look like a crash). Other mod features unaffected.");
            }
        }

        private static void WriteCleanShutdownFlag(ref ModEvents.SGameShutdownData data)
        {
            // The path is only set by CheckAndArm. If shutdown fires before it has run, this
            // returns and writes nothing.
            if (string.IsNullOrEmpty(_cleanPath)) return;
            try { File.WriteAllText(_cleanPath, DateTime.UtcNow.ToString("o")); Log.Out("[DordaRio] Wrote clean-shutdown sentinel."); }
            catch (Exception ex)
            {
                Log.Warning("[DordaRio] Could not write clean-shutdown sentinel: " + ex.Message + ". Next startup will incorrectly report a crash.");
            }
        }
    }
}
