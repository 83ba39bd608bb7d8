/*
 * Runs the mod's heartbeat and manifest sync against an in-process CloudServer on a loopback port.
 * The tests cover token rejection, key and signature trust, install on and off, dry run, pinned
 * versions, hash-checked downloads and backoff. Each test builds a fresh pack tree with NewPack,
 * starts a TestCloud serving it, then uses StartMod to write a config naming that cloud and load
 * the mod. Periodic sync is stopped, so sync passes happen only where a test calls TriggerOnce.
 * Results are read back from the log, dordario-status.json and whatever appears under the Mods
 * root.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace QuavaRix.Tests
{
    /// <summary>Heartbeat, manifest sync and install against the cloud stand-in on loopback.</summary>
    public class SyncTests
    {
        /// <summary>The cloud stand-in on a free loopback port; tamper, when given, rewrites its response bodies.</summary>
        sealed class TestCloud : CloudServer
        {
            readonly Func<string, byte[], byte[]> _tamper;
            public readonly string Url;

            /// <summary>
            /// The base server is built with slug "srv" and token "tok", matching StartMod's
            /// defaults, so passing any other token makes the heartbeat fail with 401.
            /// </summary>
            TestCloud(int port, string pack, bool revokeKey, Func<string, byte[], byte[]> tamper)
                : base(port, "srv", "tok", pack, revokeKey)
            {
                _tamper = tamper;
                Url = "http://127.0.0.1:" + port;
            }

            public static TestCloud Start(string pack, bool revokeKey = false, Func<string, byte[], byte[]> tamper = null)
            {
                // Binding port 0 makes the OS choose a free port. The probe is stopped to release
                // that number before the cloud binds it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                var port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var cloud = new TestCloud(port, pack, revokeKey, tamper);
                cloud.Start();
                return cloud;
            }

            /// <summary>
            /// Gets the request path with each body, so tamper functions pick their targets by path
            /// substrings such as "/manifest" or "/files/".
            /// </summary>
            protected override byte[] Body(string path, byte[] body)
            {
                return _tamper == null ? body : _tamper(path, body);
            }
        }

        /// <summary>Pack StarterPack: 1.0.0 with A/ModInfo.xml and A/data.txt; 1.1.0 changes data.txt and adds B/b.txt.</summary>
        static string NewPack()
        {
            // A Guid-named temp folder gives each call its own pack root. Version 1.1.0 holds
            // three files (A/ModInfo.xml, A/data.txt, B/b.txt), which is the count behind "would
            // install 3 file(s)" and installedFileCount 3.
            var pack = Path.Combine(Path.GetTempPath(), "quavarix-pack-" + Guid.NewGuid().ToString("N"), "StarterPack");
            Write(pack, "1.0.0/A/ModInfo.xml", "a");
            Write(pack, "1.0.0/A/data.txt", "d1");
            Write(pack, "1.1.0/A/ModInfo.xml", "a");
            Write(pack, "1.1.0/A/data.txt", "d2");
            Write(pack, "1.1.0/B/b.txt", "b");
            return pack;
        }

        static void Write(string root, string relPath, string text)
        {
            var path = Path.Combine(root, relPath);
            // Creates nested folders such as A or B first. Tests also reuse Write to place local
            // files directly under the Mods root.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Loads the mod with a config pointing at cloud and trusting its key; returns the Mods root. Syncs run only by TriggerOnce.</summary>
        static string StartMod(TestCloud cloud, string settings = "", string token = "tok", string trustedKey = null)
        {
            // settings is appended right after the trustedPublicKey member, so it must begin with
            // a comma, e.g. ",\"install\":true". A null trustedKey falls back to the cloud's own
            // key, so signatures verify by default.
            var mod = Harness.NewModFolder("{\"apiUrl\":\"" + cloud.Url + "\",\"slug\":\"srv\",\"token\":\"" + token +
                                           "\",\"trustedPublicKey\":\"" + (trustedKey ?? cloud.PublicKey) + "\"" + settings + "}");
            Harness.InitMod(mod);
            // Stops the background sync loop so TriggerOnce is the only thing driving sync passes.
            Plugin.ManifestSync.Stop();
            return Path.GetDirectoryName(mod);
        }

        /// <summary>dordario-status.json, or null when nothing was reported.</summary>
        static JsonTree Status(string modsRoot)
        {
            // The status file lives in the mod's own QuavaRix folder inside the Mods root.
            var status = Path.Combine(modsRoot, "QuavaRix", "dordario-status.json");
            return File.Exists(status) ? JsonTree.Parse(File.ReadAllText(status)) : null;
        }

        static string[] WrittenToMods(string modsRoot)
        {
            // Leaves out the mod's own folder, so any synced file, backup or staging folder
            // counts. An empty result therefore means nothing at all was created.
            return Array.FindAll(Directory.GetFileSystemEntries(modsRoot), e => Path.GetFileName(e) != "QuavaRix");
        }

        [Fact]
        public void HeartbeatWithTheRightTokenIsAcceptedAndAWrongTokenLogged()
        {
            using (var cloud = TestCloud.Start(NewPack()))
            {
                StartMod(cloud);
                // WaitFor polls because the heartbeat runs asynchronously. The second check
                // confirms the payload carries modVersion 0.8.2.
                Assert.True(Harness.WaitFor(() => Harness.Log.Contains("Heartbeat from srv: {") && Harness.Log.Contains("\"modVersion\":\"0.8.2\"")));

                StartMod(cloud, token: "wrong");
                // "(1x)" is the failure count after the first rejected heartbeat.
                Assert.True(Harness.WaitFor(() => Harness.Log.Contains("Heartbeat failed (1x)") && Harness.Log.Contains("401")));
                Assert.DoesNotContain("Heartbeat from", Harness.Log);
            }
        }

        [Fact]
        public void InstallOffReportsMissingFilesAndWritesNothing()
        {
            using (var cloud = TestCloud.Start(NewPack()))
            {
                var mods = StartMod(cloud);
                Plugin.ManifestSync.TriggerOnce();
                // No pack file exists locally yet, so the state is not_installed.
                Assert.Equal("not_installed", Status(mods)["syncState"].AsString());
                Assert.Empty(WrittenToMods(mods));

                // One of the expected files now exists, so the state becomes drift. With install
                // off, the log explains why nothing is fixed.
                Write(mods, "A/ModInfo.xml", "a");
                Plugin.ManifestSync.TriggerOnce();
                Assert.Equal("drift", Status(mods)["syncState"].AsString());
                Assert.Contains("install disabled in config", Harness.Log);

                Write(mods, "A/data.txt", "local");
                Write(mods, "B/b.txt", "b");
                Plugin.ManifestSync.TriggerOnce();
                // data.txt holds "local", which matches neither version, yet the state is in_sync.
                // With install off, the test expects file presence to decide the state. The local
                // content is left untouched.
                Assert.Equal("in_sync", Status(mods)["syncState"].AsString());
                Assert.Equal("local", File.ReadAllText(Path.Combine(mods, "A", "data.txt")));
            }
        }

        /// <summary>
        /// Owns and disposes the cloud it is given. Install is switched on, so a null status and an
        /// empty Mods root show that the untrusted pack was rejected before anything was reported
        /// or written.
        /// </summary>
        static void AssertNotTrusted(TestCloud cloud, string logged, string trustedKey = null)
        {
            using (cloud)
            {
                var mods = StartMod(cloud, ",\"install\":true", trustedKey: trustedKey);
                Plugin.ManifestSync.TriggerOnce();
                Assert.Contains(logged, Harness.Log);
                Assert.Null(Status(mods));
                Assert.Empty(WrittenToMods(mods));
            }
        }

        [Fact]
        public void RevokedOrUntrustedKeyOrUnverifiedSignatureIsNotTrusted()
        {
            AssertNotTrusted(TestCloud.Start(NewPack(), revokeKey: true), "was revoked");

            AssertNotTrusted(TestCloud.Start(NewPack()), "is not the trustedPublicKey", Convert.ToBase64String(new byte[32]));

            // Rewrites the version only in manifest responses, so the signed content no longer
            // matches. The log names the tampered version, 6.6.6.
            Func<string, byte[], byte[]> changeVersion = (path, body) => path.Contains("/manifest")
                ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(body).Replace("\"version\":\"1.1.0\"", "\"version\":\"6.6.6\""))
                : body;
            AssertNotTrusted(TestCloud.Start(NewPack(), tamper: changeVersion), "signature did NOT verify for StarterPack v6.6.6");
        }

        [Fact]
        public async Task AutoInstallBacksUpChangedFilesReportsInSyncAndArmsTheRestart()
        {
            var mainThread = new UnitySynchronizationContext();
            ModEvents.GameShutdown.RegisterHandler((ref ModEvents.SGameShutdownData data) => mainThread.Complete());
            var previous = SynchronizationContext.Current;
            using (var cloud = TestCloud.Start(NewPack()))
            {
                // The context is set only while the mod loads, and the restart countdown is
                // expected to post to it. The previous context is restored so the test's own
                // awaits don't queue onto it.
                SynchronizationContext.SetSynchronizationContext(mainThread);
                var mods = StartMod(cloud, ",\"install\":true,\"restartAfterInstallSec\":1");
                SynchronizationContext.SetSynchronizationContext(previous);
                // The local edit makes data.txt differ from 1.1.0's "d2", so the install must back
                // it up before overwriting it.
                Write(mods, "A/data.txt", "local");

                Plugin.ManifestSync.TriggerOnce();
                Assert.Equal("d2", File.ReadAllText(Path.Combine(mods, "A", "data.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(mods, "B", "b.txt")));
                // The first backup subfolder mirrors relative paths, so the replaced file is found
                // at A/data.txt inside it.
                var backup = Directory.GetDirectories(Path.Combine(mods, ".dordario-backup"))[0];
                Assert.Equal("local", File.ReadAllText(Path.Combine(backup, "A", "data.txt")));
                var status = Status(mods);
                Assert.Equal("in_sync", status["syncState"].AsString());
                Assert.Equal("1.1.0", status["installedVersion"].AsString());
                Assert.Equal(3, status["installedFileCount"].AsInt());
                Assert.Contains("RestartScheduler: restart in 1s", Harness.Log);

                // Pumping the context runs the one-second countdown. The shutdown handler then
                // completes the context and ends Run.
                var run = Task.Run(() => mainThread.Run());
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
                Assert.Contains("Shutdown game from console", Harness.Log);

                Harness.ClearLog();
                // A second pass over the freshly installed files finds them matching, so no
                // install runs.
                Plugin.ManifestSync.TriggerOnce();
                Assert.Contains("state=in sync", Harness.Log);
                Assert.DoesNotContain("Install:", Harness.Log);
            }
        }

        [Fact]
        public void DryRunWritesNothingAndPinnedInstallsThePinnedVersion()
        {
            using (var cloud = TestCloud.Start(NewPack()))
            {
                var mods = StartMod(cloud, ",\"install\":true,\"dryRun\":true");
                Plugin.ManifestSync.TriggerOnce();
                // Dry run counts the three 1.1.0 files but writes none of them.
                Assert.Contains("would install 3 file(s)", Harness.Log);
                Assert.Empty(WrittenToMods(mods));

                // Pinning 1.0.0 installs the older tree: data.txt is "d1", and B/b.txt, which
                // exists only in 1.1.0, is absent.
                mods = StartMod(cloud, ",\"install\":true,\"installPolicy\":\"pinned\",\"pinnedVersion\":\"1.0.0\"");
                Plugin.ManifestSync.TriggerOnce();
                Assert.Equal("d1", File.ReadAllText(Path.Combine(mods, "A", "data.txt")));
                Assert.False(File.Exists(Path.Combine(mods, "B", "b.txt")));
                Assert.Equal("1.0.0", Status(mods)["installedVersion"].AsString());
            }
        }

        [Fact]
        public void DownloadNotMatchingItsHashInstallsNothingAndBacksOff()
        {
            // Every file download is replaced with the same wrong bytes, so each sha256 check
            // fails.
            Func<string, byte[], byte[]> corrupt = (path, body) => path.Contains("/files/") ? Encoding.UTF8.GetBytes("corrupt") : body;
            using (var cloud = TestCloud.Start(NewPack(), tamper: corrupt))
            {
                var mods = StartMod(cloud, ",\"install\":true");
                Plugin.ManifestSync.TriggerOnce();
                Assert.Contains("sha256 MISMATCH", Harness.Log);
                // No file is moved into place, and the staging folder is left empty after the
                // failure.
                Assert.False(Directory.Exists(Path.Combine(mods, "A")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(mods, ".dordario-staging")));

                // A pass right after the failure is refused by the backoff, so still nothing is
                // installed.
                Plugin.ManifestSync.TriggerOnce();
                Assert.Contains("in backoff after a recent failure", Harness.Log);
                Assert.False(Directory.Exists(Path.Combine(mods, "A")));
            }
        }
    }
}
