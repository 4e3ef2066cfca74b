using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;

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

    /// <summary>
    /// Mounted volumes of the external physical disks, read with diskutil. No diskutil gives an
    /// empty list.
    /// </summary>
    public static MacVolume[] List()
    {
        string output;
        try { output = Diskutil(30_000, "list", "-plist", "external", "physical"); }
        catch (FileNotFoundException) { return []; }
        var volumes = new List<MacVolume>();
        foreach (var disk in Items(Dict(Plist(output)), "AllDisksAndPartitions"))
        {
            // A disk without a partition map (superfloppy) is itself the volume.
            var partitions = Items(Dict(disk), "Partitions").ToArray();
            foreach (var entry in partitions.Length > 0 ? partitions : [disk])
            {
                string device = Text(Dict(entry), "DeviceIdentifier");
                if (device.Length == 0) continue;
                // A disk that went away between the calls is left out.
                try { if (Read(device) is { MountPoint.Length: > 0 } volume) volumes.Add(volume); }
                catch (IOException) { }
            }
        }
        return volumes.ToArray();
    }

    /// <summary>
    /// Reads this volume again. Throws when it is gone or another volume now answers to it.
    /// </summary>
    public void Recheck()
    {
        MacVolume now;
        try { now = Read(Device); }
        catch (IOException) { throw new IOException("Флешка " + Name + " больше не подключена."); }
        if (now.MountPoint.Length == 0) throw new IOException("Флешка " + Name + " отключена.");
        if (now.Device != Device || now.Disk != Disk || now.MountPoint != MountPoint || now.TreePath != TreePath ||
            now.IdentityDevice != IdentityDevice || now.IdentityKey != IdentityKey || now.IdentityValue != IdentityValue)
            throw new IOException("Флешка " + Name + " изменилась: обновите список и выберите её снова.");
    }

    /// <summary>
    /// Erases the whole disk as one FAT32 volume in an MBR map. The name is 1-11 of A-Z, 0-9, _.
    /// </summary>
    public void Format(string name)
    {
        if (!CanFormat) throw new IOException("Эту флешку нельзя отформатировать: diskutil не сообщил её идентификатор.");
        if (!Regex.IsMatch(name ?? "", @"\A[A-Z0-9_]{1,11}\z"))
            throw new IOException("Имя флешки: от 1 до 11 символов A-Z, 0-9 или _.");
        Recheck();
        Diskutil(600_000, "eraseDisk", "FAT32", name!, "MBRFormat", IdentityDevice);
    }

    static MacVolume Read(string device)
    {
        var info = Dict(Plist(Diskutil(30_000, "info", "-plist", device)));
        string disk = Text(info, "ParentWholeDisk");
        if (disk.Length == 0) disk = Text(info, "DeviceIdentifier");
        var whole = disk == Text(info, "DeviceIdentifier") ? info : Dict(Plist(Diskutil(30_000, "info", "-plist", disk)));
        // The whole disk's own UUID (a GPT map) or else the volume's; an MBR stick has only the latter.
        var (key, value) = Text(whole, "DiskUUID") is { Length: > 0 } uuid ? ("DiskUUID", uuid)
            : Text(info, "VolumeUUID") is { Length: > 0 } volume ? ("VolumeUUID", volume) : ("", "");
        string system = Text(info, "FilesystemName");
        return new MacVolume
        {
            Disk = disk,
            Device = Text(info, "DeviceIdentifier"),
            Name = Text(info, "VolumeName"),
            MountPoint = Text(info, "MountPoint"),
            FileSystem = system.Length > 0 ? system : Text(info, "FilesystemType"),
            TreePath = Text(info, "DeviceTreePath"),
            Bytes = long.TryParse(Text(info, "TotalSize") is { Length: > 0 } total ? total : Text(info, "Size"), out long bytes) ? bytes : 0,
            Fat32 = Text(info, "FilesystemType") == "msdos" && system == "MS-DOS FAT32",
            IdentityDevice = value.Length > 0 ? disk : "",
            IdentityKey = key,
            IdentityValue = value
        };
    }

    /// <summary>
    /// Runs diskutil from PATH. A missing diskutil throws FileNotFoundException, a failure or a
    /// timeout IOException.
    /// </summary>
    static string Diskutil(int milliseconds, params string[] arguments)
    {
        var start = new ProcessStartInfo("diskutil") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start) ?? throw new FileNotFoundException("diskutil"); }
        catch (System.ComponentModel.Win32Exception) { throw new FileNotFoundException("Не найдена программа diskutil."); }
        using (process)
        {
            Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(milliseconds))
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                throw new IOException("diskutil " + arguments[0] + " не завершился вовремя.");
            }
            string text = output.GetAwaiter().GetResult();
            if (process.ExitCode != 0)
                throw new IOException("diskutil " + arguments[0] + " завершился с ошибкой: " + (error.GetAwaiter().GetResult() + " " + text).Trim());
            return text;
        }
    }

    static XElement Plist(string xml)
    {
        try
        {
            // Apple's plists name an external DTD; it is ignored, not fetched.
            using var reader = System.Xml.XmlReader.Create(new StringReader(xml), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });
            return XDocument.Load(reader).Root?.Elements().FirstOrDefault() ?? throw new IOException("Пустой ответ diskutil.");
        }
        catch (System.Xml.XmlException error) { throw new IOException("Непонятный ответ diskutil: " + error.Message); }
    }

    /// <summary>
    /// A plist dict as key to value element; anything else gives an empty map.
    /// </summary>
    static Dictionary<string, XElement> Dict(XElement element)
    {
        var result = new Dictionary<string, XElement>(StringComparer.Ordinal);
        if (element.Name != "dict") return result;
        foreach (var key in element.Elements("key"))
            if (key.ElementsAfterSelf().FirstOrDefault() is { } value && value.Name != "key") result[key.Value] = value;
        return result;
    }

    static IEnumerable<XElement> Items(Dictionary<string, XElement> dict, string key)
        => dict.TryGetValue(key, out var value) && value.Name == "array" ? value.Elements() : [];

    /// <summary>
    /// string and integer give their text, true and false their names, anything else "".
    /// </summary>
    static string Text(Dictionary<string, XElement> dict, string key)
        => !dict.TryGetValue(key, out var value) ? "" : value.Name.LocalName switch
        {
            "string" => value.Value,
            "integer" => value.Value.Trim(),
            "true" or "false" => value.Name.LocalName,
            _ => ""
        };
}
