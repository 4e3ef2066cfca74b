/*
 * Decides from the output of a device-side shell script whether an automatic reboot may proceed.
 * Command builds a script that runs as root. In the shell's, init's and system_server's mount
 * namespaces, it confirms /system is one read-only ext4 mount, and does the same for / when a root
 * check is staged. It prints one line per confirmed mount and WELT_REBOOT_SAFE last, or a blocked
 * message on any doubt. RequireSafe parses that output strictly and throws on anything unexpected.
 * IsBlocked and IsBlockedFailure find the blocked marker in raw results or exception chains.
 */
using System.Text.RegularExpressions;

namespace WeltInstaller;

/// <summary>Shared preflight, refusal, and post-boot proof for rootfs x owned /system ro.</summary>
public static class RebootSafety
{
    public const string BlockedMarker = "WELT_REBOOT_BLOCKED";
    public const string SafeMarker = "WELT_REBOOT_SAFE";
    public const string CleanupFeature = "# WELT_POSTBOOT_CLEANUP_V1";

    /// <summary>
    /// This order matches the script's loop and indexes the counters in RequireSafe.
    /// </summary>
    static readonly string[] Namespaces = { "current", "init", "system_server" };
    const string RootfsRequired = "WELT_ROOTFS_CHECK_REQUIRED";

    /// <summary>
    /// The marker must start a line and either end it or be followed by a colon and text.
    /// "WELT_REBOOT_BLOCKED: persistent reboot block" matches; "XWELT_REBOOT_BLOCKED" does not.
    /// </summary>
    static bool HasMarkerLine(string? result, string marker)
    {
        return result != null && Regex.IsMatch(result,
            @"(?m)^" + Regex.Escape(marker) + @"(?::[^\r\n]*)?\r?$");
    }

    /// <summary>
    /// Also detects a result prefixed with "ADB: " whose first line carries the marker after that
    /// prefix.
    /// </summary>
    public static bool IsBlocked(string? result)
    {
        if (HasMarkerLine(result, BlockedMarker)) return true;
        return result != null && result.StartsWith("ADB: ", StringComparison.Ordinal)
            && HasMarkerLine(result[5..], BlockedMarker);
    }

    /// <summary>
    /// Checks the exception and up to 31 levels of InnerException, 32 messages in all.
    /// </summary>
    public static bool IsBlockedFailure(Exception? error)
    {
        for (int depth = 0; error != null && depth < 32; depth++, error = error.InnerException)
            if (IsBlocked(error.Message)) return true;
        return false;
    }

    const string MountDetails = " count=1 fs=ext4 mount=ro super=ro";
    const string RootfsDevicePrefix = " device=/dev/block/mmcblk0p";

    /// <summary>
    /// Needs exactly one abort line and no blocked marker anywhere.
    /// </summary>
    public static bool RootfsAbortedBeforeWrite(string? result)
    {
        return result != null && !IsBlocked(result)
            && Regex.Matches(result, @"(?m)^WELT_ROOTFS_ABORTED_BEFORE_WRITE ro=verified originals=verified\r?$").Count == 1;
    }

    /// <summary>
    /// Needs exactly one WELT_REBOOT_SAFE and no error or blocked marker. Every line starting with
    /// WELT_ROOTFS_ or WELT_SYSTEM_RO must equal an expected text exactly. Each namespace needs one
    /// /system line, and as many root lines as there are WELT_ROOTFS_CHECK_REQUIRED lines, which is
    /// zero or one. All root lines must name the same partition, either all p10 or all p11.
    /// </summary>
    public static void RequireSafe(string? result)
    {
        if (IsBlocked(result) || result == null || HasMarkerLine(result, "WELT_ERROR") ||
            Regex.Matches(result, @"(?m)^WELT_REBOOT_SAFE\r?$").Count != 1)
            throw new IOException(BlockedMarker + ": безопасное состояние /system не подтверждено. Автоперезагрузка заблокирована.");

        var systemSeen = new int[Namespaces.Length];
        var rootSeen = new int[Namespaces.Length];
        var required = 0;
        string? rootIdentity = null;
        foreach (var raw in result.Replace("\r", "").Split('\n'))
        {
            // Counted so a repeated requirement is rejected after the loop.
            if (raw == RootfsRequired) { required++; continue; }
            bool rootfsLine = raw.StartsWith("WELT_ROOTFS_", StringComparison.Ordinal);
            bool systemLine = raw.StartsWith("WELT_SYSTEM_RO", StringComparison.Ordinal);
            // Lines that are not mount lines are ignored.
            if (!rootfsLine && !systemLine) continue;
            bool matched = false;
            for (int i = 0; i < Namespaces.Length; i++)
            {
                if (raw == "WELT_SYSTEM_RO " + Namespaces[i] + MountDetails)
                { systemSeen[i]++; matched = true; break; }
                var candidatePrefix = "WELT_ROOTFS_RO " + Namespaces[i] + MountDetails + RootfsDevicePrefix;
                if (raw == candidatePrefix + "10" || raw == candidatePrefix + "11")
                {
                    var identity = raw[candidatePrefix.Length..];
                    // Root lines that mix p10 and p11 across namespaces throw.
                    if (rootIdentity != null && rootIdentity != identity)
                        throw new IOException(BlockedMarker + ": корневые разделы в проверках не совпадают.");
                    rootIdentity = identity;
                    rootSeen[i]++; matched = true; break;
                }
            }
            if (!matched)
                throw new IOException(BlockedMarker + ": неподтверждённое состояние раздела: " + raw);
        }
        if (required > 1)
            throw new IOException(BlockedMarker + ": повторное требование проверки корневого раздела.");
        for (int i = 0; i < Namespaces.Length; i++)
        {
            if (systemSeen[i] != 1)
                throw new IOException(BlockedMarker + ": отсутствует однозначная проверка /system для " + Namespaces[i] + ".");
            // When required is 0, any root line makes the count 1 instead of 0, so it throws.
            if (rootSeen[i] != required)
                throw new IOException(BlockedMarker + ": отсутствует однозначная проверка корневого раздела для " + Namespaces[i] + ".");
        }
    }

    /// <summary>
    /// The stage path is pasted inside single quotes in the script, so its characters are limited
    /// to this pattern.
    /// </summary>
    public static string Command(string stage)
    {
        if (stage == null || !Regex.IsMatch(stage, @"^/data/local/tmp/welt-installer-[A-Za-z0-9-]+$"))
            throw new IOException(BlockedMarker + ": неизвестен каталог проверяемой сессии.");
        // Runs in a subshell with set -eu, so a failing command or unset variable stops it before
        // the safe marker. fail_ro writes the blocked marker to stderr. A reboot.blocked file is
        // checked at the start and again at the end. The root check runs only when
        // rootfs.reboot-check exists. It requires the root device to be 179:10 or 179:11 and to
        // match sysfs and any saved identity file; a session with no saved identity passes only on
        // 179:10. mount_ro then needs exactly one matching mount, read-only and ext4, with no rw
        // flag.
        return @"(
set -eu
fail_ro() { echo ""WELT_REBOOT_BLOCKED: ${1:-read-only state is not confirmed}"" >&2; exit 1; }
[ ""$(id -u)"" = 0 ] || fail_ro
if command -v awk >/dev/null 2>&1; then
  ro_awk() { awk ""$@""; }
elif [ -x /yf/bin/busybox ]; then
  ro_awk() { /yf/bin/busybox awk ""$@""; }
else fail_ro; fi
stage='" + stage + @"'
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
root_device=''
root_block=''
if [ -e ""$stage/rootfs.reboot-check"" ] || [ -L ""$stage/rootfs.reboot-check"" ]; then
  printf '%s\n' WELT_ROOTFS_CHECK_REQUIRED
  root_device=$(ro_awk '$5==""/"" {n++; if($4!=""/"")bad=1; dev=$3} END {if(n!=1 || bad || (dev!=""179:10"" && dev!=""179:11""))exit 1; print dev}' /proc/self/mountinfo) ||
    fail_ro 'cannot identify the root filesystem device'
  case ""$root_device"" in
    179:10) root_partition=rootfs; root_block=mmcblk0p10;;
    179:11) root_partition=rootfsb; root_block=mmcblk0p11;;
    *) fail_ro 'unexpected root filesystem device';;
  esac
  root_sysfs=$(cat ""/sys/class/block/$root_block/dev"") || fail_ro 'cannot read active root block identity'
  [ ""$root_sysfs"" = ""$root_device"" ] || fail_ro 'active root block identity mismatch'
  root_identity=""$root_partition $root_block $root_device""
  root_recorded=0
  for identity_file in ""$stage/adb-rootfs.identity"" ""$stage/backups/adb-autostart.rootfs.identity""; do
    if [ -e ""$identity_file"" ] || [ -L ""$identity_file"" ]; then
      [ -f ""$identity_file"" ] && [ ! -L ""$identity_file"" ] || fail_ro 'invalid saved root identity'
      [ ""$(cat ""$identity_file"")"" = ""$root_identity"" ] || fail_ro 'active root partition changed since backup'
      root_recorded=1
    fi
  done
  [ ""$root_recorded"" = 1 ] || [ ""$root_device"" = 179:10 ] || fail_ro 'legacy session has no rootfsb identity'
fi
ps_output=$(ps) || fail_ro
pid=$(printf '%s\n' ""$ps_output"" | ro_awk '$NF == ""system_server"" {print $2}')
case ""$pid"" in ''|*[!0-9]*) fail_ro;; esac
mount_ro() {
  ro_awk -v ns=""$namespace"" -v target=""$1"" -v dev=""$root_device"" -v block=""$root_block"" -v partition=""${root_partition:-}"" '
    target == ""/"" && ($5 == ""/init.j6headunitboard.rc"" || $5 == ""/init.welt-adb.rc"") { bad=1 }
    $5 == target {
      count++
      if($4 != ""/"") bad=1
      if(target == ""/"" && $3 != dev) bad=1
      split($6,v,"","")
      for(i in v) {if(v[i]==""ro"") mount_ro++; if(v[i]==""rw"") bad=1}
      for(i=7;i<=NF;i++) if($i==""-"") {
        separators++
        if($(i+1)!=""ext4"") bad=1
        if(target == ""/"" && $(i+2)!=""/dev/root"" && $(i+2)!=(""/dev/block/"" block) && $(i+2)!=(""/dev/"" block) && $(i+2)!=(""/dev/block/by-name/"" partition)) bad=1
        split($(i+3),s,"","")
        for(j in s) {if(s[j]==""ro"") super_ro++; if(s[j]==""rw"") bad=1}
      }
    }
    END {
      if(count!=1 || separators!=1 || mount_ro!=1 || super_ro!=1 || bad) exit 1
      if(target == ""/"") print ""WELT_ROOTFS_RO "" ns "" count=1 fs=ext4 mount=ro super=ro device=/dev/block/"" block
      else print ""WELT_SYSTEM_RO "" ns "" count=1 fs=ext4 mount=ro super=ro""
    }
  ' ""$info"" || fail_ro ""unsafe $1: $namespace""
}
for namespace in current init system_server; do
  case ""$namespace"" in current) info=/proc/self/mountinfo;; init) info=/proc/1/mountinfo;; system_server) info=""/proc/$pid/mountinfo"";; esac
  [ -r ""$info"" ] || fail_ro
  mount_ro /system
  if [ -n ""$root_device"" ]; then mount_ro /; fi
done
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
printf '%s\n' WELT_REBOOT_SAFE
)";
    }
}
