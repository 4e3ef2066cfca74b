/*
 * Runs ExperimentalPatch against the unit reached through InstallTests.Connect and judges the
 * result by SHA-256 hashes of the three by-name partition images under Unit.Root. One test applies
 * bootmonitor and restores it from the backup folder that Apply left. The other builds a recovery
 * backup folder whose index and verified hash match, changes one byte of an image afterwards, and
 * expects Restore to refuse before it stages anything or writes a partition. Both tests read and
 * change the same unit files.
 */
using System.Security.Cryptography;
using Xunit;

namespace WeltInstaller.Tests;

/// <summary>Experimental patches through ExperimentalPatch against the stand-in unit (stubs/headunit/start.sh).</summary>
public sealed class ExperimentalTests
{
    static readonly string[] Partitions = { "rootfs", "rootfsb", "reserved" };

    /// <summary>
    /// Joins the lowercase hex hashes in Partitions order, so a single string comparison covers all
    /// three images.
    /// </summary>
    static string PartitionHashes() => string.Join(",", Partitions.Select(name =>
        Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(Unit.Root, "dev", "block", "by-name", name))))));

    /// <summary>
    /// Stage is a device path starting with a slash, so it is appended to Unit.Root as it is; a
    /// null Stage gives Unit.Root itself, which exists, so this returns true.
    /// </summary>
    static bool StageLeft(AdbTransport adb) => Directory.Exists(Unit.Root + adb.Stage);

    static readonly Action<string> Quiet = _ => { };

    [Fact]
    public void ApplyThenRestoreBringsThePartitionsBack()
    {
        using var bundle = new Bundle(null);
        using var service = InstallTests.Connect(bundle, []);
        string original = PartitionHashes();
        // The last argument picks the patch kind: bootmonitor here and recovery in the second
        // test, matching the prefix of the verified .sha256 file.
        var apply = new ExperimentalPatch(service.Transport, bundle, Quiet, Quiet, "bootmonitor");
        try
        {
            apply.Apply(false);
            Assert.True(apply.LocalBackupVerified);
            Assert.True(File.Exists(Path.Combine(apply.BackupDirectory, "bootmonitor-verified.sha256")));
            Assert.NotEqual(original, PartitionHashes());
            Assert.False(StageLeft(service.Transport));

            // A new ExperimentalPatch restores from the folder path alone, so Restore relies on
            // nothing kept in the object that applied the patch.
            new ExperimentalPatch(service.Transport, bundle, Quiet, Quiet, "bootmonitor").Restore(apply.BackupDirectory);
            Assert.Equal(original, PartitionHashes());
            Assert.False(StageLeft(service.Transport));
        }
        finally
        {
            // The backup folder is on the host and is removed even when an assertion fails.
            if (apply.BackupDirectory != null && Directory.Exists(apply.BackupDirectory)) Directory.Delete(apply.BackupDirectory, true);
        }
    }

    [Fact]
    public void BackupWithOneChangedByteIsRefusedBeforePush()
    {
        // A complete recovery backup folder as Apply leaves it, then one byte of a before-image changed.
        string folder = Directory.CreateTempSubdirectory("welt-experimental-").FullName;
        try
        {
            // A size of 0 means a small text file (kind.txt holds recovery); any other size is a
            // zero-filled file made by SetLength, for example 67108864 bytes is 64 MiB and
            // 14680064 bytes is 14 MiB.
            var sizes = new Dictionary<string, long> {
                ["kind.txt"] = 0, ["identity.txt"] = 0, ["backup/identity.txt"] = 0, ["backup/hashes.txt"] = 0,
                ["backup/rootfs.before.img"] = 67108864, ["backup/rootfsb.before.img"] = 67108864,
                ["backup/reserved.before.img"] = 14680064, ["rootfs.patch.bin"] = 4, ["rootfs.original.bin"] = 4,
                ["rootfsb.patch.bin"] = 4, ["rootfsb.original.bin"] = 4, ["reserved.patch.bin"] = 14680064, ["plan.txt"] = 0
            };
            var index = new List<string>();
            foreach (var (name, size) in sizes)
            {
                string path = Path.Combine(folder, "experimental", name);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (size == 0) File.WriteAllText(path, name == "kind.txt" ? "recovery\n" : name + "\n");
                else using (var file = File.Create(path)) file.SetLength(size);
                // Index lines have the form hash|length|experimental/name and are written before
                // any byte changes, so they describe the intact folder.
                index.Add(Bundle.HashFile(path) + "|" + new FileInfo(path).Length + "|experimental/" + name);
            }
            string indexPath = Path.Combine(folder, "experimental", "backup-index.txt");
            File.WriteAllLines(indexPath, index);
            // The verified file holds the hash of the index, so the index itself passes and only
            // the image content can fail.
            File.WriteAllText(Path.Combine(folder, "recovery-verified.sha256"), Bundle.HashFile(indexPath) + "\n");
            // Writes 1 at offset 1048576 (1 MiB) of a file that held zeros there, so its hash no
            // longer matches while its length still does.
            using (var image = File.OpenWrite(Path.Combine(folder, "experimental", "backup", "rootfs.before.img")))
            {
                image.Position = 1048576;
                image.WriteByte(1);
            }

            using var bundle = new Bundle(null);
            using var service = InstallTests.Connect(bundle, []);
            string partitions = PartitionHashes();
            var patch = new ExperimentalPatch(service.Transport, bundle, Quiet, Quiet, "recovery");
            var error = Assert.Throws<IOException>(() => patch.Restore(folder));
            // Besides the message, the checks require that nothing is verified, no stage was
            // created on the unit and the partitions are unchanged.
            Assert.Contains("повреждены", error.Message);
            Assert.False(patch.LocalBackupVerified);
            Assert.Null(service.Transport.Stage);
            Assert.Equal(partitions, PartitionHashes());
        }
        finally { Directory.Delete(folder, true); }
    }
}
