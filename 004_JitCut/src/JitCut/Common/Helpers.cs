using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace JitCut.Common
{
    public static class EnumerableExtension
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}

namespace JitCut.Exceptions
{
    public class JitCutException : Exception
    {
        public JitCutException(string message) : base(message)
        {
        }
    }
}

namespace JitCut.Crypto
{
    /// <summary>
    /// Hashes text to lowercase hex (SHA-256 of its UTF-8 bytes), so the result is stable and
    /// usable as a folder name.
    /// </summary>
    public class HashManager
    {
        private static readonly HashManager Instance = new HashManager();

        public static HashManager Get() => Instance;

        public string HashString(string value)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
        }
    }
}

namespace JitCut.Extension
{
    public static class StringExtension
    {
        /// <summary>
        /// Drops the last extension: "a.package.xml" gives "a.package".
        /// </summary>
        public static string TrimExtension(this string path)
        {
            var dot = path.LastIndexOf('.');
            return dot > Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) ? path.Substring(0, dot) : path;
        }

        /// <summary>
        /// True for a directory that is missing or has no entries.
        /// </summary>
        public static bool PathIsEmpty(this string path)
        {
            return !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any();
        }

        /// <summary>
        /// The directory part of a path, or an empty string where there is none.
        /// </summary>
        public static string SafeGetDirectoryName(this string path)
        {
            return string.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path) ?? string.Empty;
        }
    }
}
