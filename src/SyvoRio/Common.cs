/*
 * Static helpers for the server. They read and write string values under one HKLM key in the
 * 64-bit registry view, resolve the install directory from it, and read Windows-1254 text files.
 * They also hash files with SHA-256, append to daily log files with a once-a-day purge, compare
 * keys without early exit and generate random keys. LogLock serializes log writes and guards the
 * cleanup date, and all log file errors are swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SyvoRio
{
    public static class Common
    {
        private const string RegPath = @"SOFTWARE\ObvelorSSO";
        private const int LogKeepDays = 7;
        private const int DirectoryKeyLength = 20;
        private static readonly object LogLock = new object();
        private static DateTime _lastCleanup = DateTime.MinValue;

        /// <summary>
        /// Returns null when the subkey is absent or the value is not a string.
        /// </summary>
        public static string RegValue(string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(RegPath))
                return key == null ? null : key.GetValue(name) as string;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it when absent; writing under HKLM needs
        /// administrative rights.
        /// </summary>
        public static void SetRegValue(string name, string value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(RegPath))
                key.SetValue(name, value);
        }

        public static string InstallDir()
        {
            // For example, "C:\App" becomes "C:/App/", so callers can append relative paths such
            // as "logs/".
            var dir = RegValue("INsdir") ?? AppDomain.CurrentDomain.BaseDirectory;
            dir = dir.Replace("\\", "/");
            return dir.EndsWith("/", StringComparison.Ordinal) ? dir : dir + "/";
        }

        public static string ReadText(string path)
        {
            // BOM detection is off, so the file is always decoded as Windows-1254.
            using (var stream = new StreamReader(path, Encoding.GetEncoding(1254), false))
                return stream.ReadToEnd();
        }

        public static string Sha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }

        private static string LogDir() { return InstallDir() + "logs/"; }

        public static void Log(string message)
        {
            // Removes logs older than LogKeepDays once a day.
            CleanupLogsIfDue();
            try
            {
                lock (LogLock)
                {
                    var now = DateTime.Now;
                    Directory.CreateDirectory(LogDir());
                    // The line prefix uses the current culture's date format, while the file name
                    // uses a fixed yyyy-MM-dd.
                    File.AppendAllText(LogDir() + "Log_" + now.ToString("yyyy-MM-dd") + ".txt", now + " " + message + Environment.NewLine);
                }
            }
            catch { }
        }

        // Runs at most one purge per calendar day (first log call of the day).
        public static void CleanupLogsIfDue()
        {
            try
            {
                lock (LogLock)
                {
                    // The day is marked as done before deleting, so a missing log directory or a
                    // failed listing is not retried until the next day.
                    if (_lastCleanup == DateTime.Today) return;
                    _lastCleanup = DateTime.Today;
                    DeleteOldLogs(LogDir(), DateTime.Today);
                }
            }
            catch { }
        }

        // Deletes Log_yyyy-MM-dd.txt files older than LogKeepDays relative to `today`.
        public static void DeleteOldLogs(string dir, DateTime today)
        {
            foreach (var file in Directory.GetFiles(dir, "Log_*.txt"))
            {
                // Substring(4) strips the "Log_" prefix. Names that do not parse as a date are
                // left alone.
                var name = Path.GetFileNameWithoutExtension(file).Substring(4);
                DateTime day;
                if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    && day < today.AddDays(-LogKeepDays))
                {
                    try { File.Delete(file); }
                    catch { }
                }
            }
        }

        // No short-circuit: overall time does not depend on the position of the difference.
        public static bool KeyEquals(string expected, string given)
        {
            if (string.IsNullOrEmpty(expected) || given == null) return false;
            // A length difference makes diff nonzero from the start. For example, "AB" against
            // "ABC" fails even though both shared characters match.
            var diff = expected.Length ^ given.Length;
            for (var i = 0; i < expected.Length && i < given.Length; i++)
                diff |= expected[i] ^ given[i];
            return diff == 0;
        }

        public static string NewKey()
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var sb = new StringBuilder(DirectoryKeyLength);
            var b = new byte[1];
            using (var rng = new RNGCryptoServiceProvider())
                while (sb.Length < DirectoryKeyLength)
                {
                    rng.GetBytes(b);
                    // 252 is 7 × 36, the largest multiple of the alphabet size within a byte, so
                    // bytes 0–251 cover each character exactly seven times.
                    if (b[0] >= 252) continue; // rejection sampling: keeps the alphabet uniform
                    sb.Append(alphabet[b[0] % alphabet.Length]);
                }
            return sb.ToString();
        }
    }
}
