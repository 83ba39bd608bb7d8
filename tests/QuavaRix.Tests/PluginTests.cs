/*
 * Tests for Plugin start-up and DordaRioConfig.Load, each against a fresh mod folder from Harness.
 * They cover copying the template on first run and refusing a config that lacks slug or token or
 * keeps a placeholder. They also cover the clamps and fallbacks Load applies, and crash detection
 * across successive InitMod calls. Harness captures console output, so the assertions read the
 * game log as text.
 */
using System;
using System.IO;
using Xunit;

namespace QuavaRix.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Writes json as dordario-config.json in a new mod folder and loads it. A refused config
        /// gives null, as the next test checks.
        /// </summary>
        static DordaRioConfig Load(string json)
        {
            var path = Path.Combine(Harness.NewModFolder(json), "dordario-config.json");
            return DordaRioConfig.Load(path);
        }

        [Fact]
        public void FirstRunCopiesTheTemplateAndStopsThenRefusesItsPlaceholders()
        {
            // The folder has no config yet, only the template copied from the test output
            // directory.
            var mod = Harness.NewModFolder();
            var template = Path.Combine(mod, "dordario-config.json.example");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dordario-config.json.example"), template);

            // The first InitMod copies the template into place unchanged and stops before
            // heartbeats start.
            Harness.InitMod(mod);
            Assert.Equal(File.ReadAllText(template), File.ReadAllText(Path.Combine(mod, "dordario-config.json")));
            Assert.Contains("NEW INSTALL", Harness.Log);
            Assert.DoesNotContain("Heartbeats enabled", Harness.Log);

            // The second InitMod finds that config still holding the template's placeholder
            // values, so it refuses it and again starts no heartbeats.
            Harness.InitMod(mod);
            Assert.Contains("PLACEHOLDER", Harness.Log);
            Assert.DoesNotContain("Heartbeats enabled", Harness.Log);
        }

        [Fact]
        public void ConfigWithoutSlugOrTokenOrWithAPlaceholderIsRefused()
        {
            // These four configs are refused in turn: a missing slug, an empty token, the
            // placeholder token, and JSON with no closing brace.
            Assert.Null(Load("{\"token\": \"t\"}"));
            Assert.Null(Load("{\"slug\": \"s\", \"token\": \"\"}"));
            Assert.Null(Load("{\"slug\": \"s\", \"token\": \"pr_replace-this-with-your-api-token\"}"));
            Assert.Null(Load("{\"slug\": \"s\", \"token\": \"t\""));
        }

        [Fact]
        public void LoadAppliesFloorsCapsAndFallbacks()
        {
            // Expected results: intervalSeconds 10 is raised to 30 and restartAfterInstallSec 5000
            // is capped at 1800. "Bogus" falls back to "auto", the string "TRUE" reads as true,
            // and "HardLink" becomes "hardlink". With no apiUrl given, the default is used.
            var c = Load("{\"slug\":\"s\",\"token\":\"t\",\"intervalSeconds\":10,\"syncIntervalSeconds\":600,\"install\":true," +
                         "\"installPolicy\":\"Bogus\",\"dryRun\":\"TRUE\",\"restartAfterInstallSec\":5000,\"cacheStrategy\":\"HardLink\"}");
            Assert.Equal(30, c.IntervalSeconds);
            Assert.Equal(600, c.SyncIntervalSeconds);
            Assert.True(c.Install);
            Assert.Equal("auto", c.InstallPolicy);
            Assert.True(c.DryRun);
            Assert.Equal(1800, c.RestartAfterInstallSec);
            Assert.Equal("hardlink", c.CacheStrategy);
            Assert.Equal("https://modsync.example", c.ApiUrl);

            // Expected results: intervalSeconds 0 gives 60, not the 30 that 10 gave, and
            // syncIntervalSeconds 20 also gives 60. The string "yes" reads as false, -5 becomes 0,
            // and "zip" falls back to "auto".
            var d = Load("{\"slug\":\"s\",\"token\":\"t\",\"apiUrl\":\"http://127.0.0.1:1\",\"intervalSeconds\":0,\"syncIntervalSeconds\":20," +
                         "\"install\":\"yes\",\"restartAfterInstallSec\":-5,\"cacheStrategy\":\"zip\"}");
            Assert.Equal(60, d.IntervalSeconds);
            Assert.Equal(60, d.SyncIntervalSeconds);
            Assert.False(d.Install);
            Assert.Equal(0, d.RestartAfterInstallSec);
            Assert.Equal("auto", d.CacheStrategy);
            Assert.Equal("http://127.0.0.1:1", d.ApiUrl);

            // "PINNED" with no pinnedVersion gives "manual", while a lowercase "pinned" with a
            // version keeps both.
            Assert.Equal("manual", Load("{\"slug\":\"s\",\"token\":\"t\",\"installPolicy\":\"PINNED\"}").InstallPolicy);
            var pinned = Load("{\"slug\":\"s\",\"token\":\"t\",\"installPolicy\":\"pinned\",\"pinnedVersion\":\"1.0.14\"}");
            Assert.Equal("pinned", pinned.InstallPolicy);
            Assert.Equal("1.0.14", pinned.PinnedVersion);
        }

        [Fact]
        public void CrashDetectionReportsFirstRunThenCrashedThenGraceful()
        {
            // Each InitMod here is judged by what the previous run left behind.
            var mod = Harness.NewModFolder();
            Harness.InitMod(mod);
            Assert.Contains("first run", Harness.Log);

            // A second InitMod with no shutdown in between is reported as a crash.
            Harness.InitMod(mod);
            Assert.Contains("CRASHED", Harness.Log);

            // The shutdown command fires GameShutdown for the handler the previous InitMod
            // registered. The next InitMod then reports GRACEFUL, and the flag file no longer
            // exists afterwards.
            SdtdConsole.Instance.ExecuteSync("shutdown", null);
            Harness.InitMod(mod);
            Assert.Contains("GRACEFUL", Harness.Log);
            Assert.False(File.Exists(Path.Combine(mod, "dordario-clean-shutdown.flag")));
        }
    }
}
