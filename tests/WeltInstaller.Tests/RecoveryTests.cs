/*
 * Drives backup, restore and rollback end to end. Installs run through the service from
 * InstallTests, and the built apphost is then started as a separate process with --restore to
 * check and apply the kit that the install left in Documents. The static constructor runs before
 * any test, so the Documents folder exists by the time the kit path is chosen. The first test
 * validates an intact kit and a bit-flipped copy, then restores twice: once while the staged
 * backups are still on the unit, and once after clean-tmp has removed them. The second test forces
 * a failure after the backup and expects the saved state back.
 */
using System.Diagnostics;
using Xunit;
using static WeltInstaller.Tests.InstallTests;

namespace WeltInstaller.Tests;

/// <summary>Backup, rollback and the recovery kit through the program against the head-unit stand-in.</summary>
public class RecoveryTests
{
    // GetFolderPath answers "" while the folder is missing, which would put the kit under the working directory.
    static RecoveryTests() => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));

    /// <summary>Runs the built apphost with the given arguments; returns exit code and both outputs.</summary>
    static (int Code, string Output) Apphost(params string[] arguments)
    {
        // Prefers the apphost copied beside the test assembly and falls back to the repository's
        // Debug net10.0 output. If neither file exists, Process.Start throws.
        string beside = Path.Combine(AppContext.BaseDirectory, "WeltInstaller");
        var start = new ProcessStartInfo(File.Exists(beside) ? beside
            : Path.Combine(Unit.Repo, "bin", "Debug", "net10.0", "WeltInstaller"))
            { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill up and stall the child. Error text is appended after the output.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void BackupKitValidatesAndRestoresFromTheStageAndFromTheArchive()
    {
        using var bundle = new Bundle(null);
        string whitelist = ResetTarget(bundle, "whitelist-recovery"), dvr = ResetTarget(bundle, "dvr");
        string kit;
        using (var service = Connect(bundle, []))
            kit = service.Install(["whitelist", "dvr"], false).BackupDirectory!;
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), kit);
        // Validate must report the selected components in the order they were installed.
        Assert.Equal(["whitelist", "dvr"], RecoveryService.Validate(kit).selected);
        Assert.Equal(bundle.Get("dvr").sha256, Bundle.HashFile(OnUnit(bundle.Get("dvr").target!)));
        Assert.Equal(bundle.Get("whitelist-recovery").sha256, Bundle.HashFile(OnUnit(bundle.Get("whitelist-recovery").target!)));

        // The program's output becomes the assert message, so a failure shows what it printed.
        var checkedKit = Apphost("--restore", kit, "--validate-only");
        Assert.True(checkedKit.Code == 0, checkedKit.Output);
        Assert.Contains("CQ1301; выбранные пункты: whitelist, dvr", checkedKit.Output);
        // The kit is copied file by file into a temporary folder so the original stays valid for
        // the restores below.
        string damaged = Directory.CreateTempSubdirectory("welt-kit-").FullName;
        foreach (var file in Directory.GetFiles(kit, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(damaged, Path.GetRelativePath(kit, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var tar = File.ReadAllBytes(Path.Combine(damaged, "backup.tar"));
        // Flipping the lowest bit of byte 100 changes the archive's content, so validation must
        // exit with code 1.
        tar[100] ^= 1;
        File.WriteAllBytes(Path.Combine(damaged, "backup.tar"), tar);
        Assert.Equal(1, Apphost("--restore", damaged, "--validate-only").Code);
        Directory.Delete(damaged, true);

        // The stage with its backups is still on the unit (EXISTS).
        var restored = Apphost("--restore", kit);
        Assert.True(restored.Code == 0, restored.Output);
        Assert.Equal(whitelist, File.ReadAllText(OnUnit(bundle.Get("whitelist-recovery").target!)));
        Assert.Equal(dvr, File.ReadAllText(OnUnit(bundle.Get("dvr").target!)));

        // After clean-tmp the archive is uploaded again (MISSING).
        File.WriteAllText(OnUnit(bundle.Get("dvr").target!), "changed after the restore");
        using (var service = Connect(bundle, []))
            service.Install(["clean-tmp"], false);
        restored = Apphost("--restore", kit);
        Assert.True(restored.Code == 0, restored.Output);
        // Only this second restore, which has to upload the archive again, is required to print
        // RECOVERY SPACE.
        Assert.Contains("RECOVERY SPACE", restored.Output);
        Assert.Equal(dvr, File.ReadAllText(OnUnit(bundle.Get("dvr").target!)));
        // The kit is removed only when every assert passes; a failure leaves it in Documents.
        Directory.Delete(kit, true);
    }

    [Fact]
    public void ComponentFailingAfterBackupIsRolledBack()
    {
        using var bundle = new Bundle(null);
        ResetTarget(bundle, "whitelist-recovery");
        // Only dvr's original text is kept for comparison; the whitelist target is reset but its
        // content is not checked afterwards.
        string dvr = ResetTarget(bundle, "dvr");
        // When the dvr step begins, the staged APK is damaged on the unit, so its verify step fails.
        void Damage(int index, int total, string label)
        {
            // Damage is the progress callback. It acts only when the step label equals dvr's
            // display name, and appends a byte to every staged WeltDvr.apk so that its hash no
            // longer matches.
            if (label != ComponentNames.Get("dvr")) return;
            foreach (var stage in Stages())
                if (File.Exists(Path.Combine(stage, "WeltDvr.apk"))) File.AppendAllText(Path.Combine(stage, "WeltDvr.apk"), "x");
        }
        using var service = Connect(bundle, [], Damage);
        // ThrowsAny also accepts subclasses of IOException. The message must carry the rollback
        // text.
        var error = Assert.ThrowsAny<IOException>(() => service.Install(["whitelist", "dvr"], false));
        Assert.Contains("Сохранённое состояние возвращено", error.Message);
        Assert.Equal(dvr, File.ReadAllText(OnUnit(bundle.Get("dvr").target!)));
        // LastBackupDirectory still points at the kit after the failed install, so the test
        // deletes it.
        Directory.Delete(service.LastBackupDirectory!, true);
    }
}
