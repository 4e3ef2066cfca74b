#!/bin/sh
# Builds the stand-in head unit's device root (run by start.sh): sh make-root.sh <root>.
# Busybox with applet links, small scripts standing in for Android's getprop, setprop, settings, app_process, logcat,
# ps and pm, plain files for /proc and /sys, and blank factory files at every target of the payload's rule table.
set -e
R=$1; [ -n "$R" ] || { echo "usage: make-root.sh <root>" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$R"/system/bin "$R"/system/xbin "$R"/system/usr/share/zoneinfo "$R"/data/welt "$R"/data/system \
  "$R"/data/app "$R"/data/local/tmp "$R"/storage/usb0 "$R"/dev "$R"/proc/sys/kernel/random "$R"/proc/self \
  "$R"/proc/1 "$R"/proc/612 "$R"/sys/class/block/mmcblk0p10 "$R"/sys/class/block/mmcblk0p11 "$R"/sys/class/block/mmcblk0p9
chmod 0771 "$R"/data/local/tmp
cp /bin/busybox "$R"/system/xbin/busybox
# Every applet except those that would act on the host kernel.
for a in $("$R"/system/xbin/busybox --list); do
  case $a in busybox|reboot|poweroff|halt|init|linuxrc) continue ;; esac
  ln -sf busybox "$R/system/xbin/$a"
done
ln -sf /system/xbin/busybox "$R"/system/bin/sh
[ -e "$R"/dev/null ] || mknod -m 666 "$R"/dev/null c 1 3 || : > "$R"/dev/null
[ -e "$R"/dev/urandom ] || mknod -m 444 "$R"/dev/urandom c 1 9 || :

cmd() { cat > "$R/system/bin/$1"; chmod 755 "$R/system/bin/$1"; }
cmd getprop <<'S'
#!/system/bin/sh
# Stand-in for Android's getprop: props are key=value lines in /data/welt/props.
if [ $# = 0 ]; then sed 's/^\([^=]*\)=\(.*\)$/[\1]: [\2]/' /data/welt/props; exit 0; fi
v=$(grep -m1 "^$1=" /data/welt/props | cut -d= -f2-)
echo "${v:-$2}"
S
cmd setprop <<'S'
#!/system/bin/sh
# Stand-in for Android's setprop: rewrites the key=value line in /data/welt/props.
[ $# -ge 1 ] || { echo "usage: setprop NAME VALUE" >&2; exit 1; }
f=/data/welt/props; t=$f.$$
{ grep -v "^$1=" $f; echo "$1=$2"; } > $t && mv $t $f
S
cmd settings <<'S'
#!/system/bin/sh
# Stand-in for Android's settings: get|put|delete|list <system|secure|global> [key] [value], kept in /data/system/settings_<ns>.
f=/data/system/settings_$2; touch $f
case $1 in
  get) v=$(grep -m1 "^$3=" $f) && echo "${v#*=}" || echo null ;;
  put) { grep -v "^$3=" $f; echo "$3=$4"; } > $f.$$ && mv $f.$$ $f ;;
  delete) grep -v "^$3=" $f > $f.$$; mv $f.$$ $f ;;
  list) cat $f ;;
  *) echo "usage: settings get|put|delete|list NAMESPACE KEY [VALUE]" >&2; exit 1 ;;
esac
S
cmd app_process <<'S'
#!/system/bin/sh
# Stand-in for Android's app_process: `app_process <dir> <Class> <args>` runs the class from $CLASSPATH, which for
# the stand-in payload's helper "jar" is a sh script.
shift
[ -f "$CLASSPATH" ] || { echo "Error: class path $CLASSPATH not found" >&2; exit 1; }
exec sh "$CLASSPATH" "$@"
S
cmd logcat <<'S'
#!/system/bin/sh
# Stand-in for Android's logcat: prints the unit's log kept in /data/welt/logcat (empty on a fresh unit).
cat /data/welt/logcat 2>/dev/null
exit 0
S
cmd ps <<'S'
#!/system/bin/sh
# Stand-in for Android's ps. Busybox sh runs its own ps applet for a bare `ps` anyway; both read the plain
# /proc/<pid>/stat and cmdline files, and the owner of /proc/<pid> is the pid, so the second column is the pid.
exec /system/xbin/busybox ps "$@"
S
cmd pm <<'S'
#!/system/bin/sh
# Stand-in for Android's pm: packages are "<package> <apk path> <hidden 0|1>" lines in /data/system/packages.txt;
# the home activity (a stand-in-only pair set-home-activity/get-home-activity) is in /data/system/home-activity.
db=/data/system/packages.txt
row() { grep -m1 "^$1 " $db; }
set_hidden() {
  row "$1" >/dev/null || { echo "Error: unknown package: $1"; exit 1; }
  awk -v p="$1" -v h="$2" '$1 == p { $3 = h } { print }' $db > $db.$$ && mv $db.$$ $db
  [ "$2" = 1 ] && echo "Package $1 new hidden state: true" || echo "Package $1 new hidden state: false"
}
case $1 in
  list)
    [ "$2" = packages ] || exit 1; shift 2
    all=0 third=0; for o; do case $o in -u) all=1 ;; -3) third=1 ;; esac; done
    awk -v a=$all -v t=$third '(a || $3 == 0) && (!t || $2 ~ /^\/data\/app\//) { print "package:" $1 }' $db ;;
  path) r=$(row "$2") || exit 1; set -- $r; echo "package:$2" ;;
  hide) set_hidden "$2" 1 ;;
  unhide) set_hidden "$2" 0 ;;
  install)
    shift; [ "$1" = -r ] && shift
    [ -f "$1" ] || { echo "Failure [INSTALL_FAILED_INVALID_URI]"; exit 1; }
    # The stand-in APK names its package on a "package=" line; otherwise the file name gives one.
    p=$(sed -n 's/^package=\([A-Za-z0-9_.]*\).*/\1/p' "$1" | head -n1)
    [ -n "$p" ] || p=user.$(basename "$1" .apk | tr 'A-Z' 'a-z' | tr -c 'a-z0-9\n' _)
    mkdir -p /data/app/$p-1 && cp "$1" /data/app/$p-1/base.apk || { echo "Failure [INSTALL_FAILED_INSUFFICIENT_STORAGE]"; exit 1; }
    { grep -v "^$p " $db; echo "$p /data/app/$p-1/base.apk 0"; } > $db.$$ && mv $db.$$ $db
    echo Success ;;
  uninstall)
    r=$(row "$2") || { echo "Failure [DELETE_FAILED_INTERNAL_ERROR]"; exit 1; }
    rm -rf /data/app/$2-1; grep -v "^$2 " $db > $db.$$; mv $db.$$ $db; echo Success ;;
  set-home-activity) echo "$2" > /data/system/home-activity; echo "Success" ;;
  get-home-activity) cat /data/system/home-activity ;;
  *) echo "usage: pm list packages|path|hide|unhide|install|uninstall …" >&2; exit 1 ;;
esac
S

cat > "$R"/data/welt/props <<'S'
ro.serialno=WELT0000CQ1301
ro.product.model=CQ1301
ro.product.name=full_j6headunit
ro.product.device=j6headunit
ro.build.fingerprint=HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys
ro.build.version.release=6.0.1
ro.build.version.sdk=23
sys.boot_completed=1
persist.sys.timezone=Asia/Shanghai
persist.sys.locale=zh-CN
persist.welt.vehicle.vin=LWELT00000CQ13010
persist.welt.vehicle.trim=CQ1301 Comfort
persist.welt.vehicle.odometer=12345
S
printf 'android_id=6e2f0c1a9b3d4e57\n' > "$R"/data/system/settings_secure
printf 'auto_time=0\n' > "$R"/data/system/settings_global
: > "$R"/data/system/settings_system
cat > "$R"/data/system/packages.txt <<'S'
com.android.systemui /system/priv-app/SystemUI/SystemUI.apk 0
com.android.settings /system/priv-app/Settings/Settings.apk 0
com.hu.launcher /system/priv-app/Launcher/Launcher.apk 0
com.hu.vehiclecenter /system/app/VehicleCenter/VehicleCenter.apk 0
com.hu.dvr /system/app/Dvr/Dvr.apk 0
com.hu.assistant /system/app/Assistant/Assistant.apk 0
com.hu.music /system/app/Music/Music.apk 0
com.hu.appstore /system/app/AppStore/AppStore.apk 0
com.hu.news /system/app/News/News.apk 0
com.hu.weather /system/app/Weather/Weather.apk 0
com.wm.activation /system/app/WmActivation/WmActivation.apk 0
S
echo com.hu.launcher/.Launcher > "$R"/data/system/home-activity
printf '%s\n' Asia/Shanghai Asia/Yekaterinburg Asia/Novosibirsk Asia/Vladivostok Asia/Almaty Etc/GMT-3 \
  Europe/Kaliningrad Europe/Moscow Europe/Samara Europe/Minsk UTC > "$R"/system/usr/share/zoneinfo/tzlist

# /proc and /sys as plain files: a random boot_id, processes init and system_server, read-only /system and root.
cat /proc/sys/kernel/random/uuid > "$R"/proc/sys/kernel/random/boot_id
for p in 1:init 612:system_server; do
  printf '%s\0' ${p#*:} > "$R/proc/${p%:*}/cmdline"
  echo "${p%:*} (${p#*:}) S 1 ${p%:*} 0 0 -1 4194560 0 0 0 0 0 0 0 0 20 0 1 0 100 1000000 1000" > "$R/proc/${p%:*}/stat"
  chown "${p%:*}:${p%:*}" "$R/proc/${p%:*}"
done
for m in self 1 612; do
  cat > "$R/proc/$m/mountinfo" <<'S'
1 0 179:10 / / ro,relatime - ext4 /dev/root ro,data=ordered
14 1 0:4 / /proc rw,relatime - proc proc rw
15 1 0:13 / /dev rw,nosuid,relatime - tmpfs tmpfs rw,mode=755
16 1 179:9 / /system ro,relatime - ext4 /dev/block/mmcblk0p9 ro,data=ordered
17 1 179:12 / /data rw,nosuid,nodev,noatime - ext4 /dev/block/mmcblk0p12 rw,data=ordered
S
done
echo 179:10 > "$R"/sys/class/block/mmcblk0p10/dev
echo 179:11 > "$R"/sys/class/block/mmcblk0p11/dev
echo 179:9 > "$R"/sys/class/block/mmcblk0p9/dev

# Factory files at the payload's targets (rows whose last field is 1); carservice is a 32-bit ARM ELF.
awk 'NF == 9 && $9 == 1 { print $1, $3 }' "$here/../payload/scripts/payload-rules.sh" | while read -r id t; do
  mkdir -p "$R$(dirname "$t")"
  if [ "$id" = carservice ]; then
    printf '\177ELF\001\001\001\0\0\0\0\0\0\0\0\0\002\0\050\0\001\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0\0\064\0\0\0\0\0\0\0\0\0\0\0factory carservice\n' > "$R$t"
  else
    echo "factory $t" > "$R$t"
  fi
done
for a in Launcher/Launcher AppStore/AppStore News/News Weather/Weather WmActivation/WmActivation; do
  d=$R/system/$( [ $a = Launcher/Launcher ] && echo priv-app || echo app )/${a%/*}
  mkdir -p "$d" && echo "factory $a.apk" > "$d/${a#*/}.apk"
done

[ -f "$here/partitions.sh" ] && sh "$here/partitions.sh" "$R"
exit 0
