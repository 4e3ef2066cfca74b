// Stand-in for the head unit adbd's shell: and sync: services (see Program.cs).
using System.Text;

namespace HeadUnit;

static class Services
{
    /// <summary>shell v1: stdout and stderr merged into the stream, host WRTE data goes to stdin,
    /// the stream closes when the shell exits.</summary>
    public static void Shell(AdbStream s, string command)
    {
        using var p = Program.StartDevice(command, true);
        Program.Shells[p] = 0;
        using var kill = s.Remote.Token.Register(() => Program.Kill(p));
        new Thread(() => {
            try
            {
                for (byte[]? d; (d = s.Take()) != null;)
                {
                    p.StandardInput.BaseStream.Write(d);
                    p.StandardInput.BaseStream.Flush();
                }
            }
            catch { }
            try { p.StandardInput.Close(); } catch { }
        }) { IsBackground = true }.Start();
        var output = p.StandardOutput.BaseStream;
        var buffer = new byte[65536];
        var exited = p.WaitForExitAsync();
        try
        {
            var read = output.ReadAsync(buffer).AsTask();
            while (true)
            {
                Task.WaitAny(read, exited);
                // After the shell exits, a background job may still hold the pipe: stop after a short quiet spell.
                if (!read.IsCompleted && !read.Wait(300)) break;
                int n = read.Result;
                if (n <= 0) break;
                s.Write(buffer.AsSpan(0, n));
                read = output.ReadAsync(buffer).AsTask();
            }
        }
        catch (AggregateException) { }
        finally { Program.Shells.TryRemove(p, out _); }
        s.Close();
    }

    public static void Sync(AdbStream s)
    {
        while (true)
        {
            var header = s.ReadExact(8);
            if (header == null) return;
            string id = Encoding.ASCII.GetString(header, 0, 4);
            uint length = BitConverter.ToUInt32(header, 4);
            if (id == "QUIT") return;
            if (length > 4096) { Fail(s, "path too long"); return; }
            var raw = s.ReadExact((int)length);
            if (raw == null) return;
            string path = Encoding.UTF8.GetString(raw);
            bool ok = id switch {
                "STAT" => Stat(s, path),
                "LIST" => List(s, path),
                "SEND" => Send(s, path),
                "RECV" => Recv(s, path),
                _ => Fail(s, "unknown sync command " + id)
            };
            s.Flush();
            if (!ok) return;
        }
    }

    static bool Stat(AdbStream s, string path)
    {
        // A trailing slash resolves the last symlink and needs a directory (as lstat does).
        string? host = Map(path, path.EndsWith('/'));
        var (mode, size, mtime) = path.EndsWith('/') && !Directory.Exists(host) ? (0u, 0u, 0u) : Lstat(host);
        s.Buffer(Msg("STAT", mode, size, mtime));
        return true;
    }

    static bool List(AdbStream s, string path)
    {
        string? dir = Map(path, true);
        if (dir != null && Directory.Exists(dir))
        {
            var names = new[] { ".", ".." }.Concat(Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName));
            foreach (string? name in names)
            {
                var (mode, size, mtime) = Lstat(name is "." or ".." ? dir : dir + "/" + name);
                var bytes = Encoding.UTF8.GetBytes(name!);
                s.Buffer(Msg("DENT", mode, size, mtime, (uint)bytes.Length));
                s.Buffer(bytes);
            }
        }
        s.Buffer(Msg("DONE", 0, 0, 0, 0));
        return true;
    }

    static bool Recv(AdbStream s, string path)
    {
        string? file = Map(path, true);
        FileStream input;
        try
        {
            if (file == null) throw new UnauthorizedAccessException();
            if (Directory.Exists(file)) return Fail(s, "read failed: Is a directory");
            input = File.OpenRead(file);
        }
        catch (Exception e) { return Fail(s, "open failed: " + Errno(e)); }
        using (input)
        {
            var buffer = new byte[65536];
            for (int n; (n = input.Read(buffer)) > 0;)
            {
                s.Buffer(Msg("DATA", (uint)n));
                s.Buffer(buffer.AsSpan(0, n));
            }
        }
        s.Buffer(Msg("DONE", 0));
        return true;
    }

    /// <summary>SEND "path,mode", then DATA chunks and DONE(mtime); answers OKAY or FAIL.</summary>
    static bool Send(AdbStream s, string spec)
    {
        int comma = spec.LastIndexOf(',');
        if (comma < 0 || !uint.TryParse(spec[(comma + 1)..], out uint mode))
            return Fail(s, "missing , in ID_SEND");
        bool link = (mode & 0xF000) == 0xA000;
        string? file = Map(spec[..comma], !link);
        string? error = file == null ? "Permission denied" : Directory.Exists(file) ? "Is a directory" : null;
        FileStream? output = null;
        var linkTarget = new MemoryStream();
        if (error == null && !link)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                output = new FileStream(file!, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e) { error = Errno(e); }
        }
        try
        {
            while (true)
            {
                var header = s.ReadExact(8);
                if (header == null) return false;
                string id = Encoding.ASCII.GetString(header, 0, 4);
                uint length = BitConverter.ToUInt32(header, 4);
                if (id == "DATA" && length <= 64 * 1024)
                {
                    var data = s.ReadExact((int)length);
                    if (data == null) return false;
                    if (error != null) continue;
                    try { (output ?? (Stream)linkTarget).Write(data); }
                    catch (Exception e) { error = Errno(e); }
                    continue;
                }
                if (id != "DONE") { error ??= "invalid data message"; break; }
                output?.Dispose();
                if (error == null)
                {
                    try
                    {
                        if (link)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                            File.Delete(file!);
                            File.CreateSymbolicLink(file!, Encoding.UTF8.GetString(linkTarget.ToArray()).TrimEnd('\0'));
                        }
                        else
                        {
                            File.SetUnixFileMode(file!, (UnixFileMode)(mode & 0x1FF));
                            File.SetLastWriteTimeUtc(file!, DateTime.UnixEpoch.AddSeconds(length));
                        }
                    }
                    catch (Exception e) { error = Errno(e); }
                }
                break;
            }
        }
        finally { output?.Dispose(); }
        if (error == null)
        {
            s.Buffer(Msg("OKAY", 0));
            return true;
        }
        if (output != null) try { File.Delete(file!); } catch { }
        return Fail(s, "couldn't create file: " + error);
    }

    static bool Fail(AdbStream s, string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        s.Buffer(Msg("FAIL", (uint)bytes.Length));
        s.Buffer(bytes);
        s.Flush();
        return false;
    }

    static string Errno(Exception e) => e switch {
        UnauthorizedAccessException => "Permission denied",
        FileNotFoundException or DirectoryNotFoundException => "No such file or directory",
        _ => "I/O error"
    };

    static byte[] Msg(string id, params uint[] values)
    {
        var bytes = new byte[4 + 4 * values.Length];
        Encoding.ASCII.GetBytes(id, bytes);
        for (int i = 0; i < values.Length; i++) BitConverter.TryWriteBytes(bytes.AsSpan(4 + 4 * i), values[i]);
        return bytes;
    }

    /// <summary>lstat as sync v1 reports it: mode with type bits, size, mtime; zeros if missing.</summary>
    static (uint, uint, uint) Lstat(string? host)
    {
        try
        {
            if (host == null) return (0, 0, 0);
            var info = new FileInfo(host);
            uint mtime = (uint)new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
            if (info.LinkTarget != null)
                return (0xA1FF, (uint)Encoding.UTF8.GetByteCount(info.LinkTarget), mtime);
            // A directory always reports size 4096 in this stub, while real lstat, as adbd uses
            // it, gives the directory's own on-disk size, which can differ.
            if (Directory.Exists(host))
                return (0x4000 | (uint)File.GetUnixFileMode(host), 4096,
                    (uint)new DateTimeOffset(Directory.GetLastWriteTimeUtc(host)).ToUnixTimeSeconds());
            if (info.Exists) return (0x8000 | (uint)File.GetUnixFileMode(host), (uint)info.Length, mtime);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return (0, 0, 0);
    }

    /// <summary>
    /// Maps a device path to the host path inside the device root, resolving symlinks as the chroot
    /// would (absolute targets restart at the root, ".." stops at the root). A path whose own ".."
    /// parts climb above / is refused (null).
    /// </summary>
    internal static string? Map(string path, bool followLast)
    {
        var given = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int depth = 0;
        foreach (string part in given)
            if (part == ".." ? --depth < 0 : part != "." && ++depth < 0) return null;
        var todo = new Stack<string>(given.Reverse());
        var parts = new List<string>();
        int links = 0;
        while (todo.Count > 0)
        {
            string part = todo.Pop();
            if (part == ".") continue;
            if (part == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            string host = Program.Root + "/" + string.Join('/', parts.Append(part));
            if ((todo.Count > 0 || followLast) && new FileInfo(host).LinkTarget is string target)
            {
                if (++links > 40) return null;
                if (target.StartsWith('/')) parts.Clear();
                foreach (string t in target.Split('/', StringSplitOptions.RemoveEmptyEntries).Reverse()) todo.Push(t);
                continue;
            }
            parts.Add(part);
        }
        return parts.Count == 0 ? Program.Root : Program.Root + "/" + string.Join('/', parts);
    }
}
