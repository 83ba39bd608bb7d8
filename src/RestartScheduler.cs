using System;
using System.Threading;

namespace QuavaRix
{
    /// <summary>
    /// Restart orchestration after the install service applies a pack update.
    /// The restart is driven via the game console's own `shutdown` command,
    /// not a hard kill.
    ///
    /// Execution model:
    ///   * Schedule() arms a server-side Timer chain and broadcasts an initial
    ///     "say" so players see the countdown before the restart lands.
    ///   * The Timer fires on a ThreadPool thread, so every ExecuteSync call
    ///     is marshaled through the SynchronizationContext captured at
    ///     Plugin.InitMod (which runs on the main thread).
    ///   * Final step runs `shutdown`.
    ///
    /// If the SC was not captured, we fall back to calling ExecuteSync inline
    /// on the Timer thread.
    /// </summary>
    public static class RestartScheduler
    {
        /// <summary>
        /// SynchronizationContext captured on the main Unity thread at
        /// Plugin.InitMod. Set once, read from Timer callbacks.
        /// </summary>
        public static SynchronizationContext MainContext { get; set; }

        // Guard against double-scheduling while a restart is pending.
        // Reset at the end of each chain.
        private static int _pending = 0;

        /// <summary>
        /// Arm a restart countdown. totalSec controls when the terminal
        /// `shutdown` runs; intermediate warnings land at -60 / -30 / -10 s
        /// (warnings that would fall at or before now are skipped). Returns true
        /// if the timer was armed, false if a restart was already pending
        /// or totalSec <= 0.
        /// </summary>
        public static bool Schedule(int totalSec, string reason)
        {
            if (totalSec <= 0) return false;
            // _pending moves from 0 to 1 atomically, so two syncs finishing together arm only one
            // countdown. It returns to 0 only in the terminal step, once shutdown has been posted
            // rather than executed.
            if (Interlocked.CompareExchange(ref _pending, 1, 0) != 0)
            {
                Log.Out("[DordaRio] RestartScheduler: a restart is already pending, not scheduling another.");
                return false;
            }

            // Example: totalSec 45 puts the 30 s warning at 15 s, the 10 s warning at 35 s and
            // shutdown at 45 s, and skips the 60 s warning. With totalSec 60 the 60 s warning is
            // skipped as well, since the initial broadcast covers it.
            Log.Out("[DordaRio] RestartScheduler: restart in " + totalSec + "s for " + reason + ". Broadcasting countdown.");

            // Initial broadcast.
            BroadcastSay("Server restart in " + totalSec + "s — pack update applied. Save your progress.");

            // Intermediate warnings, each at (totalSec - offset); steps at or
            // before now are skipped.
            ScheduleAt(totalSec - 60, () => BroadcastSay("Server restart in 60s — pack update applied."));
            ScheduleAt(totalSec - 30, () => BroadcastSay("Server restart in 30s. Save now."));
            ScheduleAt(totalSec - 10, () => BroadcastSay("Server restart in 10s."));

            // Terminal step — run `shutdown` on main thread, then release the
            // pending lock so a future Schedule() call can re-arm cleanly.
            ScheduleAt(totalSec, () =>
            {
                BroadcastSay("Restarting now.");
                ExecConsole("shutdown");
                Interlocked.Exchange(ref _pending, 0);
            });

            return true;
        }

        private static void ScheduleAt(int delaySec, Action action)
        {
            // Zero or negative delays are dropped rather than run at once. The terminal step
            // always has a delay of totalSec, which is above 0.
            if (delaySec <= 0) return;
            Timer t = null;
            // Each step owns a one-shot timer and disposes it after running. The callback fires at
            // least 1 s after t is assigned.
            t = new Timer(_ =>
            {
                try { action(); }
                catch (Exception e) { Log.Warning("[DordaRio] RestartScheduler: step failed: " + e.Message); }
                finally { try { t.Dispose(); } catch { } }
            }, null, delaySec * 1000, Timeout.Infinite);
        }

        private static void BroadcastSay(string message)
        {
            // Replace double quotes so the quoted say argument stays intact.
            var safe = (message ?? "").Replace("\"", "'");
            ExecConsole("say \"" + safe + "\"");
        }

        /// <summary>
        /// Run an SdtdConsole.ExecuteSync through the main-thread context if
        /// we captured one at InitMod time. Fallback: call directly on the
        /// current thread.
        /// </summary>
        private static void ExecConsole(string command)
        {
            var ctx = MainContext;
            if (ctx != null)
            {
                // Post queues the command and returns at once, so the timer thread never waits for
                // the main thread.
                ctx.Post(_ => SafeExec(command), null);
            }
            else
            {
                // Without a captured context, the console command runs on the timer thread.
                SafeExec(command);
            }
        }

        private static void SafeExec(string command)
        {
            try
            {
                SdtdConsole.Instance.ExecuteSync(command, null);
            }
            catch (Exception e)
            {
                Log.Warning("[DordaRio] RestartScheduler: ExecuteSync '" + command + "' failed: " + e.Message);
            }
        }
    }
}
