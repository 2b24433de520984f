using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp.CrestronIO;
using Resources;

namespace AdbClient
{
    /// <summary>Shared files under the ValdeBex persistence path, with a
    /// one-time copy forward of files kept by earlier versions.</summary>
    internal static class FileMigration {
        internal const string ThirdPartyRoot = "\\user\\Data\\ThirdParty\\ValdeBex";
        internal const string PrimaryAppFolder = "\\user\\Data\\ThirdParty\\ValdeBex\\CleanAppleTV";
        internal const string VoiceAppFolder = "\\user\\Data\\ThirdParty\\ValdeBex\\CleanAppleTVoice";
        internal const string ProgDataAppFolder = "\\user\\Data\\ProgData\\CleanAppleTV";
        private const string LedgerFileName = "CopiedFromEarlierVersions.txt";
        /// <summary>Optional sink for copy diagnostics.</summary>
        internal static Action<string> MigrationLogger;

        /// <summary>Full path of a file under the given root. On its first use in
        /// this run, a legacy copy is copied forward when the file is missing and
        /// the legacy path is not yet recorded in the ledger.</summary>
        internal static string MigrateLegacyFile(string root, string relativePath, string legacyPath = null) {
            string target = root + StringTable.CachedString97() + relativePath;
            string source = legacyPath ?? StringTable.CachedString123() + relativePath;
            string message = null;
            lock (migratedPaths) {
                // The path is marked before the attempt, so a failed copy is not retried until the
                // next run.
                if (!migratedPaths.Add(target)) {
                    return target;
                }
                try {
                    // An existing target is never overwritten. A copy happens only when the target
                    // is missing and the source is present.
                    if (!File.Exists(target) && File.Exists(source)) {
                        string ledgerPath = root + StringTable.CachedString124();
                        string ledger = ReadText(ledgerPath) ?? string.Empty;
                        // Paths in the ledger are compared trimmed and without regard to case.
                        // Once recorded, a source is never copied again, even if the target is
                        // deleted later.
                        if (!LedgerContains(ledger, source)) {
                            EnsureParentDirectory(target);
                            // The copy is made before the ledger entry, so a failure between them
                            // leaves the source unrecorded and it is copied again on a later run.
                            File.Copy(source, target);
                            // The whole ledger is rewritten with the new path appended, under the
                            // lock, so concurrent callers cannot lose each other's entries.
                            WriteText(ledgerPath, ledger + source + StringTable.CachedString98());   // recorded so the copy is not repeated
                            message = StringTable.CachedString125() + source + StringTable.CachedString126() + target;
                        }
                    }
                }
                catch (Exception ex) {
                    message = StringTable.CachedString127() + source + StringTable.CachedString126() + target + StringTable.CachedString4() + ex.Message;
                }
            }
            // The logger is read once and called outside the lock, so a slow or failing sink
            // cannot block or break other migrations.
            Action<string> logger = MigrationLogger;
            if (message != null && logger != null) {
                try {
                    logger(message);
                }
                catch (Exception) {
                    // diagnostics sink is best effort
                }
            }
            return target;
        }

        private static bool LedgerContains(string ledger, string path) {
            // Lines are split on '\n' and trimmed, so ledgers written with "\r\n" endings still
            // match.
            foreach (string line in ledger.Split(new char[]{'\n'})) {
                if (string.Equals(line.Trim(), path, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether a shared file exists.</summary>
        internal static bool FileExists(string path) {
            return File.Exists(path);
        }

        /// <summary>Last-write time of a shared file; MinValue when the file does not
        /// exist.</summary>
        /// <returns>The last modification time, or MinValue when the file is absent.</returns>
        internal static DateTime GetLastWriteTime(string path) {
            if (!File.Exists(path)) {
                return DateTime.MinValue;
            }
            return File.GetLastWriteTime(path);
        }

        /// <summary>Text of a shared file, or null when it does not exist.</summary>
        /// <returns>The text content, or null when the file does not exist.</returns>
        internal static string ReadText(string path) {
            if (!File.Exists(path)) {
                return null;
            }
            using (StreamReader reader = new StreamReader(path, Encoding.UTF8)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Writes a shared file whole (creating the path as needed).</summary>
        internal static void WriteText(string path, string text) {
            EnsureParentDirectory(path);
            using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false))) {
                writer.Write(text);
            }
        }

        /// <summary>Deletes a shared file; a no-op when it does not exist.</summary>
        internal static void DeleteFileIfExists(string path) {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        }

        internal static void EnsureParentDirectory(string path) {
            int separator = path.LastIndexOf('\\');
            // A path with no backslash, or only a leading one, has no parent to create.
            if (separator <= 0) {
                return;
            }
            string directory = path.Substring(0, separator);
            if (!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>Target paths already handled in this run.</summary>
        private static readonly HashSet<string> migratedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
