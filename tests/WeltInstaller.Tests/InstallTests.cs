/*
 * Runs InstallerService end to end against the unit: an audit, a file and locale install without
 * backup, a component that reboots the unit and runs postboot jobs, clean-tmp on its own, and
 * refusal on an unknown firmware. The internal helpers map device paths into Unit.Root, list stage
 * directories, reset payload targets and connect a service with a shared log; ExperimentalTests
 * reuses Connect. Several tests compare the stage list before and after a run to show that no
 * stage was left behind.
 */
using Xunit;

namespace WeltInstaller.Tests;

/// <summary>Install paths through InstallerService against the head-unit stand-in.</summary>
public class InstallTests
{
    /// <summary>
    /// The leading slash is trimmed because Path.Combine returns a rooted second argument as it is,
    /// which would drop Unit.Root.
    /// </summary>
    internal static string OnUnit(string path) => Path.Combine(Unit.Root, path.TrimStart('/'));
    /// <summary>
    /// Lists welt-installer-* directories under the unit's /data/local/tmp.
    /// </summary>
    internal static string[] Stages() =>
        Directory.GetDirectories(Path.Combine(Unit.Root, "data", "local", "tmp"), "welt-installer-*");

    /// <summary>Puts a known "original" at the target of a payload id, so a run starts from not-current.</summary>
    internal static string ResetTarget(Bundle bundle, string id)
    {
        // The content includes a new Guid, so it never matches the payload's hash and the
        // component starts as not current.
        string path = OnUnit(bundle.Get(id).target!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "original " + id + " " + Guid.NewGuid() + "\n");
        return File.ReadAllText(path);
    }

    internal static InstallerService Connect(Bundle bundle, List<string> log, Action<int, int, string>? progress = null)
    {
        // The log is locked because log lines may arrive from more than one thread.
        var service = new InstallerService(bundle, line => { lock (log) log.Add(line); }, progress);
        service.Connect(Unit.Address);
        return service;
    }

    [Fact]
    public void ConnectAndAuditReturnStatesAndZones()
    {
        using var bundle = new Bundle(null);
        using var service = Connect(bundle, []);
        var audit = service.Audit();
        Assert.True(audit.Completed);
        // Both sides are sorted, so only the set of ids matters, not the order of the States keys.
        Assert.Equal(ComponentNames.OptionalIds.Order(), audit.States.Keys.Order());
        Assert.Contains("Europe/Moscow", audit.TimeZones);
        Assert.Equal(Unit.Prop("persist.sys.timezone"), audit.CurrentTimeZone);
        // The stand-in payload supports open-headunit on the -66 firmware only.
        Assert.True(audit.States["open-headunit"].Unsupported);
    }

    [Fact]
    public void InstallWithoutBackupMakesFileAndLocaleCurrent()
    {
        using var bundle = new Bundle(null);
        ResetTarget(bundle, "mic-gain");
        // zh-CN makes locale not current before the install, which later must set ru-RU.
        Unit.SetProp("persist.sys.locale", "zh-CN");
        using var service = Connect(bundle, []);
        var before = Stages();
        var result = service.Install(["skip-backup", "mic-gain", "locale"], false);
        // With skip-backup the result has no backup folder.
        Assert.Null(result.BackupDirectory);
        var audit = service.Audit();
        Assert.True(audit.States["mic-gain"].Current);
        Assert.True(audit.States["locale"].Current);
        Assert.Equal("ru-RU", Unit.Prop("persist.sys.locale"));
        // The wideband file is the one for this unit (CQ1301, firmware 29).
        Assert.Equal(bundle.Get("mic-gain-wbs").sha256, Bundle.HashFile(OnUnit(bundle.Get("mic-gain").target!)));
        Assert.Equal(before, Stages());
    }

    [Fact]
    public void ComponentNeedingRebootRebootsAndRunsThePostbootJob()
    {
        using var bundle = new Bundle(null);
        ResetTarget(bundle, "carservice");
        // boot_id under the unit root changes when the unit reboots, so a different value after
        // Install shows that a reboot happened.
        string bootId = Path.Combine(Unit.Root, "proc", "sys", "kernel", "random", "boot_id");
        string before = File.ReadAllText(bootId);
        var log = new List<string>();
        using var service = Connect(bundle, log);
        service.Install(["skip-backup", "carservice"], false);
        Assert.NotEqual(before, File.ReadAllText(bootId));
        // The postboot jobs report through WELT_OK lines in the service log.
        Assert.Contains(log, line => line.Contains("WELT_OK postboot-cleanup"));
        Assert.Contains(log, line => line.Contains("WELT_OK postboot-verify"));
        Assert.Equal(bundle.Get("carservice").sha256, Bundle.HashFile(OnUnit(bundle.Get("carservice").target!)));
    }

    [Fact]
    public void CleanTmpAloneEmptiesDataLocalTmp()
    {
        using var bundle = new Bundle(null);
        // A file that the installer did not create is also removed, since the test requires
        // /data/local/tmp to be empty afterwards.
        File.WriteAllText(OnUnit("/data/local/tmp/other-program.log"), "left by another program");
        using var service = Connect(bundle, []);
        service.Install(["clean-tmp"], false);
        Assert.Empty(Directory.GetFileSystemEntries(OnUnit("/data/local/tmp")));
    }

    [Fact]
    public void UnknownFirmwareIsRefusedAndTheStageRemoved()
    {
        string fingerprint = Unit.Prop("ro.build.fingerprint");
        // A fingerprint the bundle does not support; the original is put back in finally for the
        // other tests.
        Unit.SetProp("ro.build.fingerprint", "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/30:user/dev-keys");
        try
        {
            using var bundle = new Bundle(null);
            var log = new List<string>();
            using var service = Connect(bundle, log);
            var before = Stages();
            // ThrowsAny also accepts IOException subclasses; the log must show the early stage
            // removal and the stage list must be unchanged.
            var error = Assert.ThrowsAny<IOException>(() => service.Install(["skip-backup", "mic-gain"], false));
            Assert.Contains("не поддерживается", error.Message);
            Assert.Contains(log, line => line.Contains("WELT_EARLY_STAGE_REMOVED"));
            Assert.Equal(before, Stages());
        }
        finally { Unit.SetProp("ro.build.fingerprint", fingerprint); }
    }
}
