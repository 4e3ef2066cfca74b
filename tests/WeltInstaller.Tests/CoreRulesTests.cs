/*
 * Checks how InstallationOptions splits a selection into flags and ordered components and which
 * selections it rejects with which message. It also checks how InstallSpaceFailure.Description
 * finds a space shortage, raised either on the computer or in a head-unit step's output, through
 * wrapping exceptions.
 */
using Xunit;

namespace WeltInstaller.Tests;

public class CoreRulesTests
{
    [Fact]
    public void OptionsSplitOutAndOrderComponents()
    {
        var options = new InstallationOptions(["locale", "skip-backup", "launcher", "clean-tmp"]);
        Assert.True(options.CleanDataLocalTmp);
        Assert.True(options.SkipBackup);
        // Given after locale, launcher still comes first, so Components follows a fixed order
        // rather than input order; ReportSteps puts clean-tmp ahead of the components and leaves
        // skip-backup out.
        Assert.Equal(["launcher", "locale"], options.Components);
        Assert.Equal(["clean-tmp", "launcher", "locale"], options.ReportSteps());
        // clean-tmp alone is accepted with no components, while skip-backup alone is rejected
        // below.
        Assert.Empty(new InstallationOptions(["clean-tmp"]).Components);
    }

    [Theory]
    [InlineData("my-apps,adb-autostart", ComponentNames.MyAppsFlashConflict)]
    [InlineData("skip-backup,adb-autostart", ComponentNames.SkipBackupConflict)]
    [InlineData("skip-backup,whitelist", "включите создание копии")]
    [InlineData("skip-backup", "Выберите хотя бы один")]
    [InlineData("launcher,launcher", "Некорректный набор")]
    [InlineData("home", "Некорректный набор")]
    public void OptionsRefuseConflicts(string selection, string message)
    {
        // The selection is split on commas, so a repeated name and an unknown name both reach the
        // same rejection.
        var error = Assert.Throws<ArgumentException>(() => new InstallationOptions(selection.Split(',')));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void SpaceFailureIsFoundOnBothSides()
    {
        // 3L << 20 and 1L << 20 are 3 MiB and 1 MiB, a pair for which CheckAvailable throws.
        var local = Assert.Throws<IOException>(() =>
            LocalStorage.CheckAvailable("/x", 3L << 20, 1L << 20, "копия", null));
        Assert.StartsWith("Недостаточно места на компьютере", InstallSpaceFailure.Description(new IOException("wrap", local)));
        // The unit reports bytes, 5242880 and 1048576, which Description renders as 5 MiB and 1
        // MiB with the path.
        var unit = new IOException("Шаг на ГУ завершился ошибкой 1.\r\nWELT_NO_SPACE path=/data required=5242880 available=1048576");
        Assert.Equal("Недостаточно места на ГУ в /data: нужно 5 МиБ; доступно 1 МиБ. Освободите место на ГУ и повторите установку.",
            InstallSpaceFailure.Description(new IOException("outer", unit)));
        // A different WELT_ marker in the same kind of step failure is not a space failure, so
        // Description gives null.
        Assert.Null(InstallSpaceFailure.Description(new IOException("Шаг на ГУ завершился ошибкой 1.\r\nWELT_NO_UPLOAD=launcher")));
    }
}
