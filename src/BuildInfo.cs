namespace WeltInstaller;

public static class BuildInfo
{
    public const string Version = "0.6.0";
    /// <summary>
    /// A 64-character lowercase hex SHA-256 digest.
    /// </summary>
    public const string BundleSha256 = "fe092259c5c85fce9660b9891f773f05057e7376212910713f209581fc6dd49d";
}
