/*
 * Exercises FileMigration's copy-forward rules on a temporary root supplied by TestRoot. A legacy
 * file is copied into the new folder once; the ledger then stops any later copy of it, even after
 * the copy is deleted. A target that already exists is returned unchanged.
 */
using System.Collections.Generic;
using AdbClient;
using Xunit;

namespace CleanShieldTV.Tests
{
    /// <summary>FileMigration through the CrestronIO stand-in on a temporary root.</summary>
    public class FileMigrationTests : TestRoot
    {
        [Fact]
        public void LegacyFileIsCopiedForwardOnceAndNeverAgainFromTheLedger()
        {
            var messages = new List<string>();
            FileMigration.MigrationLogger = messages.Add;
            FileMigration.WriteText("\\old\\first.key", "kept");

            string target = FileMigration.MigrateLegacyFile("\\new", "first.key", "\\old\\first.key");
            Assert.Equal("kept", FileMigration.ReadText(target));
            FileMigration.DeleteFileIfExists(target);
            // Copies nothing: the ledger already holds this legacy path.
            FileMigration.MigrateLegacyFile("\\new", "first.key", "\\old\\first.key");
            // Also copies nothing, although the target name differs, which shows the ledger
            // matches the legacy path written in different case.
            string renamed = FileMigration.MigrateLegacyFile("\\new", "renamed.key", "\\OLD\\first.key");
            FileMigration.MigrationLogger = null;

            Assert.Null(FileMigration.ReadText(target));
            Assert.Null(FileMigration.ReadText(renamed));
            // Only the first, real copy writes a message.
            Assert.Single(messages);
        }

        [Fact]
        public void ExistingTargetIsNeverOverwritten()
        {
            FileMigration.WriteText("\\old\\second.key", "legacy");
            // Finds the target's path by migrating into a probe folder and swapping the folder
            // prefix, so the test does not depend on how the target name is built.
            string target = "\\new" + FileMigration.MigrateLegacyFile("\\probe", "second.key").Substring("\\probe".Length);
            FileMigration.WriteText(target, "current");

            Assert.Equal(target, FileMigration.MigrateLegacyFile("\\new", "second.key", "\\old\\second.key"));
            Assert.Equal("current", FileMigration.ReadText(target));
        }
    }
}
