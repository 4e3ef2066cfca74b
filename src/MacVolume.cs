using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace WeltInstaller;

public sealed class MacVolume
{
    public string Disk { get; init; } = "";
    public string Device { get; init; } = "";
    public string Name { get; init; } = "";
    public string MountPoint { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public string TreePath { get; init; } = "";
    public long Bytes { get; init; }
    public bool Fat32 { get; init; }
    public string IdentityDevice { get; init; } = "";
    public string IdentityKey { get; init; } = "";
    public string IdentityValue { get; init; } = "";
    /// <summary>
    /// Formatting is offered only for volumes that have an identity value.
    /// </summary>
    public bool CanFormat => IdentityValue.Length > 0;
    /// <summary>
    /// Size in GiB with an invariant decimal point, for example 16000000000 bytes shows as 14.9.
    /// </summary>
    public override string ToString() =>
        Name + " · " + (Bytes / 1073741824d).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ГБ · " + FileSystem + " · " + Disk;
}
