using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace QuavaRix
{
    /// <summary>
    /// Content-addressed cache of downloaded pack files in &lt;Mods&gt;/.dordario-cache/, one
    /// file per sha256, named by its lowercase hex digest. Installed files are hard links to, or
    /// copies of, their entries.
    /// </summary>
    public class BlobCache
    {
        /// <summary>
        /// Auto hard-links and falls back to a copy; ForceHardLink throws when a link fails;
        /// ForceCopy always copies.
        /// </summary>
        public enum Mode { Auto, ForceHardLink, ForceCopy }

        private readonly string _dir;
        private readonly Mode _mode;

        public BlobCache(string modsRoot, Mode mode)
        {
            _dir = Path.Combine(modsRoot, ".dordario-cache");
            _mode = mode;
        }

        private string EntryPath(string hash)
        {
            return Path.Combine(_dir, hash.ToLowerInvariant());
        }

        public bool Has(string hash)
        {
            return File.Exists(EntryPath(hash));
        }

        /// <summary>Moves a staged file, already verified against hash, into the cache.</summary>
        public void InsertFromStaging(string hash, string stagePath)
        {
            Directory.CreateDirectory(_dir);
            var entry = EntryPath(hash);
            if (File.Exists(entry)) File.Delete(entry);
            File.Move(stagePath, entry);
        }

        /// <summary>
        /// Makes dest hold the entry's content. False only when there is no entry for hash.
        /// </summary>
        public bool Materialize(string hash, string dest)
        {
            var entry = EntryPath(hash);
            if (!File.Exists(entry)) return false;
            if (_mode != Mode.ForceCopy)
            {
                if (TryHardLink(entry, dest)) return true;
                if (_mode == Mode.ForceHardLink)
                    throw new IOException("Could not hard-link " + dest + " to cache entry " + entry);
            }
            File.Copy(entry, dest, true);
            return true;
        }

        /// <summary>Deletes every entry whose digest is not in keep.</summary>
        public void GcAgainst(HashSet<string> keep, out int removed, out long freedBytes)
        {
            removed = 0;
            freedBytes = 0;
            if (!Directory.Exists(_dir)) return;
            foreach (var entry in Directory.GetFiles(_dir))
            {
                if (keep.Contains(Path.GetFileName(entry))) continue;
                var size = new FileInfo(entry).Length;
                File.Delete(entry);
                removed++;
                freedBytes += size;
            }
        }

        private static bool TryHardLink(string existing, string newPath)
        {
            try
            {
                if (Path.DirectorySeparatorChar == '\\') return CreateHardLink(newPath, existing, IntPtr.Zero);
                return link(existing, newPath) == 0;
            }
            catch (Exception)
            {
                // No libc or kernel32 to call: the caller treats it as a failed link.
                return false;
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int link(string oldpath, string newpath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);
    }
}
