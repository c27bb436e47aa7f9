using System;
using System.IO;
using System.Security.Cryptography;

namespace AlsaTo.Integrity
{
    /// <summary>
    /// Hashes of what the game code is. A folder can be swapped in seconds; the
    /// hash cannot be preserved while its content changes.
    /// </summary>
    public static class BuildFingerprint
    {
        /// <summary>SHA-256 of a whole file (the game executable).</summary>
        public static string OfFile(string path)
        {
            // Any I/O or hashing failure returns "" instead of throwing, so callers must treat ""
            // as "no fingerprint".
            try
            {
                using var sha = SHA256.Create();
                // The file is opened read-only with FileShare.Read, so it can be hashed while the
                // running game still holds it open. The buffer is 1 MiB (1 << 20).
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                return Hex(sha.ComputeHash(stream));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// One hash over every assembly in the game's Managed folder, in a fixed
        /// (name-sorted, path-free) order, so the server can compare a seat against
        /// its own copy.
        /// </summary>
        public static string OfManaged(string managedDir)
        {
            try
            {
                var files = Directory.GetFiles(managedDir, "*.dll");
                // Lower-cased names with an ordinal comparison give the same order on every
                // machine and culture.
                Array.Sort(files, (a, b) => string.CompareOrdinal(
                    Path.GetFileName(a).ToLowerInvariant(), Path.GetFileName(b).ToLowerInvariant()));
                using var sha = SHA256.Create();
                foreach (var f in files)
                {
                    // Each file's name and a newline are hashed before its bytes, so renaming a
                    // file or moving content between files changes the hash.
                    var name = System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(f).ToLowerInvariant() + "\n");
                    sha.TransformBlock(name, 0, name.Length, null, 0);
                    var bytes = File.ReadAllBytes(f);
                    sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // An empty folder also returns "", which looks the same as a failure.
                return files.Length == 0 ? "" : Hex(sha.Hash);
            }
            catch (Exception) { return ""; }
        }

        private static string Hex(byte[] b)
        {
            var sb = new System.Text.StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
