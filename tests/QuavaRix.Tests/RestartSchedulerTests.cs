/*
 * Checks that RestartScheduler accepts one pending restart and refuses a second, and that its
 * countdown is queued on the given synchronization context rather than run at once. Pumping that
 * context must broadcast the countdown chat and end in the game-shutdown event.
 */
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace QuavaRix.Tests
{
    public class RestartSchedulerTests
    {
        [Fact]
        public async Task CountdownIsPostedToTheMainThreadAndEndsInShutdown()
        {
            var mainThread = new UnitySynchronizationContext();
            ModEvents.GameShutdown.RegisterHandler((ref ModEvents.SGameShutdownData data) => mainThread.Complete());
            RestartScheduler.MainContext = mainThread;
            Harness.ClearLog();

            Assert.True(RestartScheduler.Schedule(1, "test pack"));
            Assert.False(RestartScheduler.Schedule(1, "a second pack"));
            Assert.DoesNotContain("Chat", Harness.Log);

            // The shutdown handler registered above calls Complete, which the test expects to end
            // Run. The ten-second delay fails the test instead of letting it hang.
            var run = Task.Run(() => mainThread.Run());
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            var log = Harness.Log;
            Assert.Contains("Chat (from 'Server', to 'Global'): Server restart in 1s", log);
            Assert.Contains("Restarting now.", log);
            Assert.Contains("Shutdown game from console", log);
        }
    }
}
