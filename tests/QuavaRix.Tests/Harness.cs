using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// Plugin, InstallState, RestartScheduler and the game log are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaRix.Tests
{
    /// <summary>Captures the game log and lays out a game folder for each test.</summary>
    static class Harness
    {
        static readonly StringBuilder Output = new StringBuilder();

        static Harness() { Console.SetOut(new LogWriter()); }

        public static string Log { get { lock (Output) return Output.ToString(); } }

        public static void ClearLog() { lock (Output) Output.Clear(); }

        /// <summary>A new &lt;game&gt;/Mods/QuavaRix folder, holding configJson as its config when given.</summary>
        public static string NewModFolder(string configJson = null)
        {
            var mod = Path.Combine(Path.GetTempPath(), "quavarix-test-" + Guid.NewGuid().ToString("N"), "Mods", "QuavaRix");
            Directory.CreateDirectory(mod);
            if (configJson != null) File.WriteAllText(Path.Combine(mod, "dordario-config.json"), configJson);
            return mod;
        }

        /// <summary>Loads the mod from modFolder as the game does.</summary>
        public static void InitMod(string modFolder)
        {
            ClearLog();
            new Plugin().InitMod(new Mod { Path = modFolder });
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        sealed class LogWriter : TextWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void Write(char value) { lock (Output) Output.Append(value); }
            public override void Write(string value) { lock (Output) Output.Append(value); }
        }
    }
}
