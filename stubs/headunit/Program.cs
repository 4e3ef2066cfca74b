// Stand-in for the car head unit's adbd: the device side of the ADB protocol over TCP (no AUTH, no
// features, so hosts use shell v1 and sync v1). Services: shell:, sync:, root:, reboot:. Shell commands
// run as `chroot <root> /system/bin/sh -c <cmd>`; sync paths are resolved inside the device root.
// Usage: dotnet HeadUnit.dll <deviceRoot> <port>
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HeadUnit;

static class Program
{
    internal static string Root = "";
    static int port;
    static TcpListener listener = null!;
    static readonly object rebootLock = new();
    static volatile bool rebooting;
    internal static readonly ConcurrentDictionary<Connection, byte> Connections = new();
    internal static readonly ConcurrentDictionary<Process, byte> Shells = new();

    static int Main(string[] args)
    {
        if (args.Length != 2 || !Directory.Exists(args[0]) || !int.TryParse(args[1], out port))
        {
            Console.Error.WriteLine("usage: HeadUnit.dll <deviceRoot> <port>");
            return 2;
        }
        Root = Path.GetFullPath(args[0]).TrimEnd('/');
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Log($"adbd listening on 0.0.0.0:{port}, root {Root}");
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The listener is stopped during a reboot; wait until it listens again.
                Thread.Sleep(100);
                lock (rebootLock) { }
                continue;
            }
            var connection = new Connection(client);
            Connections[connection] = 0;
            new Thread(connection.Run) { IsBackground = true }.Start();
        }
    }

    internal static void Log(string text) =>
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);

    /// <summary>Starts `chroot Root /system/bin/sh -c cmd` with the device environment (and SIGPIPE back at its
    /// default, which the .NET host ignores).</summary>
    internal static Process StartDevice(string command, bool mergeStderr)
    {
        var psi = new ProcessStartInfo("/bin/sh") {
            UseShellExecute = false, WorkingDirectory = Root,
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        foreach (string a in new[] { "-c", mergeStderr ? "exec \"$@\" 2>&1" : "exec \"$@\"", "sh",
                     "/usr/bin/env", "--default-signal=PIPE", "/usr/sbin/chroot", Root, "/system/bin/sh", "-c", command })
            psi.ArgumentList.Add(a);
        psi.Environment.Clear();
        psi.Environment["PATH"] = "/system/bin:/system/xbin";
        psi.Environment["HOME"] = "/";
        psi.Environment["ANDROID_ROOT"] = "/system";
        psi.Environment["ANDROID_DATA"] = "/data";
        psi.Environment["TMPDIR"] = "/data/local/tmp";
        return Process.Start(psi)!;
    }

    internal static string DeviceOutput(string command)
    {
        try
        {
            using var p = StartDevice(command, false);
            p.StandardInput.Close();
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text.Trim();
        }
        catch (Exception e) { Log("device command failed: " + command + ": " + e.Message); return ""; }
    }

    internal static string Banner() =>
        "device::ro.product.name=" + DeviceOutput("getprop ro.product.name") +
        ";ro.product.model=" + DeviceOutput("getprop ro.product.model") +
        ";ro.product.device=" + DeviceOutput("getprop ro.product.device") + ";";

    internal static void Kill(Process p)
    {
        try { p.Kill(true); } catch { }
    }

    /// <summary>
    /// Drops every connection, refuses new ones for ~4 s, writes a new boot_id and cycles
    /// sys.boot_completed 0 → 1.
    /// </summary>
    internal static void Reboot()
    {
        // Unlike a real reboot, only the tracked shell processes are killed and the files under
        // the device root stay as they are. The host only sees its connections drop and a new
        // boot_id.
        lock (rebootLock)
        {
            if (rebooting) return;
            rebooting = true;
            Log("reboot: closing all connections");
            listener.Stop();
            foreach (var c in Connections.Keys) c.Close();
            foreach (var p in Shells.Keys) Kill(p);
            File.WriteAllText(Root + "/proc/sys/kernel/random/boot_id", Guid.NewGuid().ToString("D") + "\n");
            DeviceOutput("setprop sys.boot_completed 0");
            Thread.Sleep(4000);
            DeviceOutput("setprop sys.boot_completed 1");
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            rebooting = false;
            Log("reboot: done, boot_id " + File.ReadAllText(Root + "/proc/sys/kernel/random/boot_id").Trim());
        }
    }
}

sealed class Connection
{
    const uint CNXN = 0x4e584e43, OPEN = 0x4e45504f, OKAY = 0x59414b4f, WRTE = 0x45545257, CLSE = 0x45534c43;
    readonly TcpClient client;
    readonly NetworkStream net;
    readonly object writeLock = new();
    readonly ConcurrentDictionary<uint, AdbStream> streams = new();
    int nextId;
    internal int MaxData = 256 * 1024;
    readonly string peer;

    public Connection(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        net = client.GetStream();
        peer = client.Client.RemoteEndPoint?.ToString() ?? "?";
    }

    public void Run()
    {
        Program.Log("connect " + peer);
        try
        {
            var header = new byte[24];
            while (true)
            {
                net.ReadExactly(header);
                uint cmd = U32(header, 0), arg0 = U32(header, 4), arg1 = U32(header, 8), length = U32(header, 12);
                if (U32(header, 20) != (cmd ^ 0xFFFFFFFF) || length > 16 * 1024 * 1024)
                {
                    Program.Log($"{peer}: bad packet header");
                    break;
                }
                var data = new byte[length];
                net.ReadExactly(data);
                switch (cmd)
                {
                    case CNXN:
                        MaxData = (int)Math.Min(arg1, 256 * 1024);
                        Send(CNXN, Math.Min(arg0, 0x01000001u), (uint)MaxData, Encoding.UTF8.GetBytes(Program.Banner()));
                        break;
                    case OPEN:
                        Open(arg0, Encoding.UTF8.GetString(data).TrimEnd('\0'));
                        break;
                    case OKAY:
                        if (streams.TryGetValue(arg1, out var okStream)) okStream.Acknowledged();
                        break;
                    case WRTE:
                        if (streams.TryGetValue(arg1, out var wrStream)) wrStream.Received(data);
                        break;
                    case CLSE:
                        if (streams.TryRemove(arg1, out var clStream)) clStream.RemoteClosed();
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException or SocketException)
        {
            Program.Log($"{peer}: {e.GetType().Name}");
        }
        Close();
        Program.Log("disconnect " + peer);
    }

    void Open(uint remoteId, string service)
    {
        // A bare "shell:" with no command is refused here, where adbd would open an interactive
        // shell. root: always answers that it is already root. reboot: ignores any target after
        // the colon, such as reboot:recovery, which adbd would honour. Every other service, such
        // as exec:, is refused with CLSE.
        Action<AdbStream>? run =
            service.StartsWith("shell:") && service.Length > 6 ? s => Services.Shell(s, service[6..]) :
            service == "sync:" ? Services.Sync :
            service == "root:" ? s => { s.Write(Encoding.ASCII.GetBytes("adbd is already running as root\n")); s.Close(); } :
            service.StartsWith("reboot:") ? s => { s.Close(); new Thread(Program.Reboot).Start(); } :
            null;
        Program.Log($"{peer} open {remoteId}: {(service.Length > 200 ? service[..200] + "…" : service)}" +
            (run == null ? " (refused)" : ""));
        if (run == null) { Send(CLSE, 0, remoteId, []); return; }
        var stream = new AdbStream(this, (uint)Interlocked.Increment(ref nextId), remoteId);
        streams[stream.LocalId] = stream;
        Send(OKAY, stream.LocalId, remoteId, []);
        new Thread(() => {
            try { run(stream); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Program.Log($"{peer} stream {stream.LocalId} failed: {e.Message}"); }
            finally { stream.Close(); }
        }) { IsBackground = true }.Start();
    }

    internal void Forget(AdbStream stream, bool sendClose)
    {
        streams.TryRemove(stream.LocalId, out _);
        if (sendClose) Send(CLSE, stream.LocalId, stream.RemoteId, []);
    }

    internal void Send(uint cmd, uint arg0, uint arg1, byte[] data)
    {
        var packet = new byte[24 + data.Length];
        uint sum = 0;
        foreach (byte b in data) sum += b;
        BitConverter.TryWriteBytes(packet.AsSpan(0), cmd);
        BitConverter.TryWriteBytes(packet.AsSpan(4), arg0);
        BitConverter.TryWriteBytes(packet.AsSpan(8), arg1);
        BitConverter.TryWriteBytes(packet.AsSpan(12), (uint)data.Length);
        BitConverter.TryWriteBytes(packet.AsSpan(16), sum);
        BitConverter.TryWriteBytes(packet.AsSpan(20), cmd ^ 0xFFFFFFFF);
        data.CopyTo(packet, 24);
        try { lock (writeLock) net.Write(packet); }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { Close(); }
    }

    internal void SendWrite(AdbStream s, byte[] data) => Send(WRTE, s.LocalId, s.RemoteId, data);
    internal void SendOkay(AdbStream s) => Send(OKAY, s.LocalId, s.RemoteId, []);

    public void Close()
    {
        try { client.Close(); } catch { }
        Program.Connections.TryRemove(this, out _);
        foreach (var id in streams.Keys)
            if (streams.TryRemove(id, out var s)) s.RemoteClosed();
    }

    static uint U32(byte[] b, int offset) => BitConverter.ToUInt32(b, offset);
}

/// <summary>One ADB stream: host WRTE packets queue up in Inbox and are acknowledged when a service
/// takes them; device WRTE packets wait for the host's OKAY of the previous one.</summary>
sealed class AdbStream(Connection connection, uint localId, uint remoteId)
{
    public readonly uint LocalId = localId, RemoteId = remoteId;
    readonly BlockingCollection<byte[]> inbox = new();
    readonly SemaphoreSlim canWrite = new(1, 1);
    readonly CancellationTokenSource closed = new();
    public readonly CancellationTokenSource Remote = new();
    int closing;
    byte[]? current;
    int offset;
    MemoryStream pending = new();

    public void Received(byte[] data)
    {
        try { inbox.Add(data); } catch (InvalidOperationException) { }
    }

    public void Acknowledged()
    {
        try { canWrite.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Next host packet (acknowledged), or null once the stream is closed.</summary>
    public byte[]? Take()
    {
        try
        {
            var data = inbox.Take();
            connection.SendOkay(this);
            return data;
        }
        catch (Exception e) when (e is InvalidOperationException or OperationCanceledException) { return null; }
    }

    public byte[]? ReadExact(int n)
    {
        var result = new byte[n];
        for (int got = 0; got < n;)
        {
            if (current == null || offset == current.Length)
            {
                current = Take();
                offset = 0;
                if (current == null) return null;
            }
            int k = Math.Min(n - got, current.Length - offset);
            Array.Copy(current, offset, result, got, k);
            offset += k; got += k;
        }
        return result;
    }

    /// <summary>Sends data as WRTE packets of at most MaxData bytes, each after the previous OKAY.</summary>
    public void Write(ReadOnlySpan<byte> data)
    {
        for (int at = 0; at < data.Length; at += connection.MaxData)
        {
            var chunk = data.Slice(at, Math.Min(connection.MaxData, data.Length - at)).ToArray();
            canWrite.Wait(closed.Token);
            connection.SendWrite(this, chunk);
        }
    }

    /// <summary>Buffered write for sync replies; Flush sends the rest.</summary>
    public void Buffer(ReadOnlySpan<byte> data)
    {
        pending.Write(data);
        if (pending.Length < connection.MaxData) return;
        Flush();
    }

    public void Flush()
    {
        if (pending.Length == 0) return;
        var data = pending.ToArray();
        pending = new MemoryStream();
        Write(data);
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref closing, 1) != 0) return;
        connection.Forget(this, true);
        Stop();
    }

    public void RemoteClosed()
    {
        if (Interlocked.Exchange(ref closing, 1) != 0) return;
        Remote.Cancel();
        Stop();
    }

    void Stop()
    {
        inbox.CompleteAdding();
        closed.Cancel();
    }
}
