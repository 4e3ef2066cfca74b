/*
 * Drives AdbTransport against the unit at Unit.Address: the identity text and root checks after
 * Connect, refusal once the unit's serial changes, refusal of bad addresses before any state is
 * set, and a push and pull round trip inside a staged directory. Tests that change a unit property
 * put it back in finally, so later tests see the original.
 */
using Xunit;

namespace WeltInstaller.Tests;

/// <summary>AdbTransport against the head-unit stand-in (stubs/headunit/start.sh must have run).</summary>
public class HeadUnitTests
{
    [Fact]
    public void ConnectReturnsTheIdentityAndRootChecksPass()
    {
        using var bundle = new Bundle(null);
        using var transport = new AdbTransport(bundle, _ => { });
        string text = transport.Connect(Unit.Address);

        Assert.Contains("Серийный номер: " + Unit.Prop("ro.serialno"), text);
        Assert.Contains("uid=0", text);
        // Serial is the address with port 5555 appended.
        Assert.Equal(Unit.Address + ":5555", transport.Serial);
        Assert.Equal(Unit.Prop("ro.product.model"), transport.Identity!.model);
        transport.VerifyIdentity();
        transport.EnsureRoot();
    }

    [Fact]
    public void ChangedSerialOnTheSameAddressIsRefused()
    {
        using var bundle = new Bundle(null);
        using var transport = new AdbTransport(bundle, _ => { });
        transport.Connect(Unit.Address);
        string serial = Unit.Prop("ro.serialno");
        // The serial changes after Connect recorded it, so only VerifyIdentity can notice the
        // change.
        Unit.SetProp("ro.serialno", serial + "X");
        try
        {
            var error = Assert.Throws<IOException>(transport.VerifyIdentity);
            Assert.Contains("другая ГУ", error.Message);
        }
        finally { Unit.SetProp("ro.serialno", serial); }
    }

    [Theory]
    [InlineData("300.1.1.1", "Укажите IPv4 адрес ГУ, например 192.168.1.10.")]
    [InlineData("127.0.0.1", "Это не адрес доступной по сети ГУ.")]
    public void WrongAddressIsRefused(string address, string message)
    {
        using var bundle = new Bundle(null);
        using var transport = new AdbTransport(bundle, _ => { });
        var error = Assert.Throws<ArgumentException>(() => transport.Connect(address));
        Assert.Equal(message, error.Message);
        // A refused address leaves Serial unset.
        Assert.Null(transport.Serial);
    }

    [Fact]
    public void PushAndPullCarryAFileWithItsHash()
    {
        using var bundle = new Bundle(null);
        using var transport = new AdbTransport(bundle, _ => { });
        transport.Connect(Unit.Address);
        // Push accepts only targets inside Stage, as the refused /data/local/tmp/outside.bin
        // shows, so the stage is created first.
        transport.StageLauncherCompletion(bundle);
        string stage = transport.Stage!;
        string local = Path.Combine(Path.GetTempPath(), "welt-headunit-" + Guid.NewGuid().ToString("N"));
        string back = local + ".back";
        try
        {
            // 3 MiB + 17 bytes is 48 full 64 KiB pieces plus a 17-byte remainder, so sent in
            // chunks of the 64 KiB DATA limit the transfer ends on a short chunk.
            var data = new byte[3 * 1024 * 1024 + 17];
            Random.Shared.NextBytes(data);
            File.WriteAllBytes(local, data);
            Assert.Throws<ArgumentException>(() => transport.Push(local, "/data/local/tmp/outside.bin"));

            transport.Push(local, stage + "/data.bin");
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Unit.Root, stage.TrimStart('/'), "data.bin")));
            // Pull takes the expected hash of the local original, so the copy coming back is
            // checked against it.
            transport.Pull(stage + "/data.bin", back, Bundle.HashFile(local));
            Assert.Equal(data, File.ReadAllBytes(back));
        }
        finally
        {
            File.Delete(local);
            File.Delete(back);
            // The stage is removed through the unit's shell with a quoted path, even when the test
            // fails.
            transport.Shell("rm -rf " + AdbTransport.ShellQuote(stage), 10000);
        }
    }
}
