using Xunit;

namespace WeltInstaller.Tests;

public class UsbTests
{
    static string Stick => Path.Combine(Unit.Root, "storage", "usb0");

    static UsbTests()
    {
        // The program runs diskutil by name; the stand-in answers for the unit's storage/usb0.
        string macos = Path.Combine(Unit.Repo, "stubs", "macos");
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The check keeps a repeated setup from putting the folder on PATH twice.
        if (!path.StartsWith(macos + ":", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", macos + ":" + path);
    }

    /// <summary>Runs body with the stick folder present; a folder made here (unit not started) is removed after.</summary>
    static void WithStick(Action<MacVolume> body)
    {
        string? created = null;
        // Walks up from Stick to the first existing ancestor, remembering the topmost missing
        // folder. For example, if only Unit.Root exists, created is Root/storage, and deleting it
        // removes everything made here.
        for (var directory = Stick; !Directory.Exists(directory); directory = Path.GetDirectoryName(directory)!)
            created = directory;
        Directory.CreateDirectory(Stick);
        try { body(Assert.Single(MacVolume.List())); }
        finally { if (created != null) Directory.Delete(created, true); }
    }

    [Fact]
    public void CopyVerifiesReplacesDamagedAndReusesGoodApks()
    {
        using var bundle = new Bundle(null);
        var apks = bundle.Manifest.files.Where(item => UsbInstallFiles.IsBundleApk(item.file)).ToArray();
        Assert.NotEmpty(apks);
        string root = Directory.CreateTempSubdirectory("welt-usb-").FullName;
        try
        {
            string damaged = Path.Combine(root, "welt_installer", apks[0].file);
            Directory.CreateDirectory(Path.GetDirectoryName(damaged)!);
            // A short file stands in for an interrupted copy; Copy must replace it with the
            // bundle's content.
            File.WriteAllText(damaged, "partial");
            var log = new List<string>();
            UsbInstallFiles.Copy(root, bundle, true, () => { }, log.Add);
            foreach (var item in apks)
                Assert.Equal(item.sha256, Bundle.HashFile(Path.Combine(root, "welt_installer", item.file)));
            Assert.True(Directory.Exists(Path.Combine(root, "myapps")));
            // Each APK must produce exactly one "SHA-256 OK" log line.
            Assert.Equal(apks.Length, log.Count(line => line.EndsWith("SHA-256 OK", StringComparison.Ordinal)));

            var times = apks.Select(item => File.GetLastWriteTimeUtc(Path.Combine(root, "welt_installer", item.file))).ToArray();
            log.Clear();
            UsbInstallFiles.Copy(root, bundle, true, () => { }, log.Add);
            // A second copy over good files logs nothing and leaves the write times unchanged.
            Assert.Empty(log);
            Assert.Equal(times, apks.Select(item => File.GetLastWriteTimeUtc(Path.Combine(root, "welt_installer", item.file))));

            // Without the APKs only the myapps folder is prepared.
            string bare = Path.Combine(root, "bare");
            Directory.CreateDirectory(bare);
            // With false as the third argument, no APKs are written; only myapps is created.
            UsbInstallFiles.Copy(bare, bundle, false, () => { }, log.Add);
            Assert.Equal(new[] { Path.Combine(bare, "myapps") }, Directory.GetFileSystemEntries(bare));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ListsTheStickAndRecheckRefusesAnotherIdentity() => WithStick(volume =>
    {
        Assert.Equal(Path.GetFullPath(Stick), volume.MountPoint);
        Assert.True(volume.Fat32);
        Assert.True(volume.CanFormat);
        Assert.Equal(volume.Disk, volume.IdentityDevice);
        volume.Recheck();

        string uuid = Path.Combine(Unit.Run, "usb0.uuid"), old = File.ReadAllText(uuid);
        try
        {
            // Another stick in the same port: same device and mount point, other identity.
            File.WriteAllText(uuid, Guid.NewGuid().ToString().ToUpperInvariant());
            // Recheck compares the current identity with the one seen when the volume was listed,
            // so a new UUID must raise IOException. The finally block restores the old UUID so
            // that the last Recheck passes again.
            Assert.Throws<IOException>(volume.Recheck);
        }
        finally { File.WriteAllText(uuid, old); }
        volume.Recheck();
    });

    [Fact]
    public void FormatEmptiesTheStickUnderTheNewName() => WithStick(volume =>
    {
        File.WriteAllText(Path.Combine(Stick, "old.txt"), "x");
        // This name is refused with IOException, and the stick keeps its files.
        Assert.Throws<IOException>(() => volume.Format("welt usb"));
        Assert.True(File.Exists(Path.Combine(Stick, "old.txt")));
        volume.Format("WELT");
        Assert.Empty(Directory.GetFileSystemEntries(Stick));
        // A fresh listing must report the new name.
        Assert.Equal("WELT", Assert.Single(MacVolume.List()).Name);
    });
}
