/*
 * Unit tests that exercise CanonicalJson and BlobCache directly, without loading the mod. The JSON
 * test checks key order, escaping and number form against one expected string. The cache tests
 * stage entries through NewCacheWithEntry in a fresh temporary Mods folder from Harness, then
 * check materializing and garbage collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace QuavaRix.Tests
{
    public class InstallPartsTests
    {
        [Fact]
        public void CanonicalJsonSortsKeysOrdinallyAndEscapesMinimally()
        {
            var tree = JsonTree.Parse(@"{ ""b"": [1024, -3, 1.5, true, null], ""B"": ""q\""\\\/\b\f\n\r\t\u0001\u001Fé"", ""a"": { ""z"": 0, ""y"": {} } }");
            Assert.Equal(@"{""B"":""q\""\\/\b\f\n\r\t\u0001\u001fé"",""a"":{""y"":{},""z"":0},""b"":[1024,-3,1.5,true,null]}",
                         Encoding.UTF8.GetString(CanonicalJson.Encode(tree)));
        }

        /// <summary>
        /// Writes content to a staging file beside the cache and moves it in. It returns the
        /// entry's path with the hash lowercased, as the cache names it.
        /// </summary>
        static string NewCacheWithEntry(BlobCache cache, string modsRoot, string hash, string content)
        {
            var stage = Path.Combine(modsRoot, hash + ".bin");
            File.WriteAllText(stage, content);
            cache.InsertFromStaging(hash, stage);
            return Path.Combine(modsRoot, ".dordario-cache", hash.ToLowerInvariant());
        }

        [Fact]
        public void BlobCacheHardLinksOrCopiesItsEntries()
        {
            var mods = Path.GetDirectoryName(Harness.NewModFolder());
            // The hash "AB12" is stored as "ab12", so the lowercase lookups below find it.
            var entry = NewCacheWithEntry(new BlobCache(mods, BlobCache.Mode.Auto), mods, "AB12", "v1");
            var linked = Path.Combine(mods, "linked.txt");
            var copied = Path.Combine(mods, "copied.txt");

            // There is no entry for "ffff", so this gives false before anything is linked or
            // copied.
            Assert.False(new BlobCache(mods, BlobCache.Mode.Auto).Materialize("ffff", linked));
            Assert.True(new BlobCache(mods, BlobCache.Mode.ForceHardLink).Materialize("ab12", linked));
            Assert.True(new BlobCache(mods, BlobCache.Mode.ForceCopy).Materialize("ab12", copied));
            // Appending to the entry shows that the hard link shares its content, while the copy
            // keeps the old "v1".
            File.AppendAllText(entry, "+");
            Assert.Equal("v1+", File.ReadAllText(linked));
            Assert.Equal("v1", File.ReadAllText(copied));

            // A link onto an existing file fails: forced linking throws, Auto falls back to a copy.
            Assert.Throws<IOException>(() => new BlobCache(mods, BlobCache.Mode.ForceHardLink).Materialize("ab12", copied));
            // The link fails because copied already exists, so Auto falls back to File.Copy with
            // overwrite, and copied now holds "v1+".
            Assert.True(new BlobCache(mods, BlobCache.Mode.Auto).Materialize("ab12", copied));
            Assert.Equal("v1+", File.ReadAllText(copied));
        }

        [Fact]
        public void BlobCacheGcRemovesOnlyEntriesNotKept()
        {
            var mods = Path.GetDirectoryName(Harness.NewModFolder());
            var cache = new BlobCache(mods, BlobCache.Mode.Auto);
            NewCacheWithEntry(cache, mods, "aa", "kept");
            NewCacheWithEntry(cache, mods, "bb", "dropped");

            int removed;
            long freed;
            cache.GcAgainst(new HashSet<string> { "aa" }, out removed, out freed);
            Assert.Equal(1, removed);
            // "dropped" is 7 bytes, because File.WriteAllText writes UTF-8 with no byte-order
            // mark.
            Assert.Equal(7, freed);
            Assert.True(cache.Has("aa"));
            Assert.False(cache.Has("bb"));
        }
    }
}
