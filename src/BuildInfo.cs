namespace WeltInstaller;

public static class BuildInfo
{
    public const string Version = "0.6.0";
    /// <summary>
    /// A 64-character lowercase hex SHA-256 digest of payload-bundle.zip, which the build packs and passes in as
    /// assembly metadata.
    /// </summary>
    public static readonly string BundleSha256 = typeof(BuildInfo).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BundleSha256")?.Value ?? "";
}
