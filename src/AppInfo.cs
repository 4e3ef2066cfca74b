/*
 * Holds the installer's version string as a compile-time constant.
 */
namespace WeltInstaller;

internal static class AppInfo
{
    public const string Version = "0.6.0";
}
