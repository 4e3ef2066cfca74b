/*
 * Checks free space on the local volume before files are written, throwing an IOException whose
 * message InstallSpaceFailure recognises. It walks up to the nearest existing directory, measures
 * free space with df on macOS or DriveInfo elsewhere, then CheckAvailable compares and logs.
 */
using System.Diagnostics;

namespace WeltInstaller;

static class LocalStorage
{
    /// <summary>
    /// 16 MiB, 16777216 bytes.
    /// </summary>
    public const long ReserveBytes = 16L << 20;

    public static void RequireSpace(string destination, long required, string purpose, Action<string>? log)
    {
        string path=Path.GetFullPath(destination);
        // The destination may not exist yet, so the nearest existing ancestor is measured.
        while(!Directory.Exists(path))
            path=Path.GetDirectoryName(path)??throw new IOException("Не найден локальный том.");
        Bundle.RejectLinks(path);
        ulong available;
        if(OperatingSystem.IsMacOS())
        {
            using Process process=Process.Start(new ProcessStartInfo("/bin/df"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,ArgumentList={"-Pk",path}})??throw new IOException("Не удалось проверить место macOS.");
            // Both streams are read before waiting so a full pipe cannot stall df.
            Task<string> output=process.StandardOutput.ReadToEndAsync();Task<string> error=process.StandardError.ReadToEndAsync();
            if(!process.WaitForExit(10_000)){process.Kill(true);throw new IOException("Проверка локального места не завершена.");}
            // In POSIX df -Pk output the last line's fourth field is available space in 1024-byte
            // blocks.
            string[] fields=output.GetAwaiter().GetResult().Trim().Split('\n').Last().Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries);
            if(process.ExitCode!=0||fields.Length<5||!long.TryParse(fields[3],out long kilobytes)||kilobytes<0)throw new IOException("Не удалось определить свободное место: "+error.GetAwaiter().GetResult());
            available=checked((ulong)(kilobytes*1024));
        }
        else available=checked((ulong)new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace);
        CheckAvailable(destination,required,available,purpose,log);
    }

    internal static void CheckAvailable(string path,long required,ulong available,string purpose,Action<string>? log)
    {
        if(required<0)throw new ArgumentOutOfRangeException(nameof(required));
        // Required rounds up: 16777217 bytes shows as 17 MiB.
        string text=purpose+": нужно "+Math.Ceiling(required/1048576.0).ToString("0")+" МиБ; доступно "+Math.Floor(available/1048576.0).ToString("0")+" МиБ. Путь: "+path;
        log?.Invoke(text);
        if(available<(ulong)required)throw new IOException("Недостаточно места на компьютере. "+text);
    }
}
