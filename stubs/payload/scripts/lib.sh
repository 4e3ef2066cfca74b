#!/system/bin/sh
# Stand-in for the payload's shared unit-side library: state checks, install, backup and restore, all read from
# and written to the unit's files, props, settings and packages. Sourced by run-step.sh, audit-status.sh and the
# backup's restore.sh (which sets WELT_SCRIPTS to its runtime/scripts folder).
WELT_SCRIPTS=${WELT_SCRIPTS:-$(dirname "$0")}
. "$WELT_SCRIPTS/payload-rules.sh"

welt_fail() { echo "WELT_ERROR: $*"; exit 1; }
welt_hash() { [ -f "$1" ] && sha256sum "$1" | cut -d' ' -f1; }
welt_has() { case " $1 " in *" $2 "*) return 0 ;; esac; return 1; }
welt_boot() { cat /proc/sys/kernel/random/boot_id; }

# The payload rows an id installs.
welt_files() {
  case $1 in
    whitelist) echo whitelist-recovery ;;
    adb-autostart) echo adb-init-board adb-init-rule ;;
    time) echo ntp-probe ntp-script ;;
    mic-gain) if welt_wideband; then echo mic-gain-wbs; else echo mic-gain; fi ;;
    *) [ -n "$(welt_rule "$1" 3)" ] && echo "$1" ;;
  esac
}
welt_packages() { case $1 in hide-apps) echo $WELT_HIDE_APPS ;; hide-activation) echo $WELT_HIDE_ACTIVATION ;; esac; }
# 0 when every file of the id is at its target with the payload's hash.
welt_files_current() {
  local f
  for f in $(welt_files "$1"); do [ "$(welt_hash "$(welt_rule $f 3)")" = "$(welt_rule $f 4)" ] || return 1; done
}
welt_pkg_state() {
  if pm list packages | grep -qx "package:$1"; then echo visible
  elif pm list packages -u | grep -qx "package:$1"; then echo hidden; else echo absent; fi
}
welt_myapps() { ls /storage/usb0/myapps/*.apk 2>/dev/null; }
welt_current() {
  case $1 in
    time) welt_files_current time && [ "$(settings get global auto_time)" = 1 ] ;;
    locale) [ "$(getprop persist.sys.locale)" = "$WELT_LOCALE" ] ;;
    timezone) z=$(getprop persist.sys.timezone); [ -n "$z" ] && [ "$z" != "$WELT_FACTORY_TIMEZONE" ] ;;
    hide-*) for p in $(welt_packages $1); do [ "$(welt_pkg_state $p)" != visible ] || return 1; done ;;
    my-apps)
      [ -n "$(welt_myapps)" ] || return 1
      for a in $(welt_myapps); do
        h=$(welt_hash "$a"); sha256sum /data/app/*/base.apk 2>/dev/null | grep -q "^$h " || return 1
      done ;;
    *) welt_files_current "$1" ;;
  esac
}
welt_supported() {
  local p f
  p=$(welt_unit_profile); [ -n "$p" ] || return 1
  for f in $(welt_files "$1"); do
    case ",$(welt_rule $f 8)," in ,all,|*",$p,"*) ;; *) return 1 ;; esac
  done
}
welt_status() {
  if ! welt_supported "$1"; then echo unsupported; elif welt_current "$1"; then echo current; else echo not-current; fi
}
welt_reboot() { local f; for f in $(welt_files "$1"); do [ "$(welt_rule $f 7)" = 1 ] && return 0; done; return 1; }
welt_space() { stat -f -c '%a %S' "$1" | awk '{ printf "%.0f\n", $1 * $2 }'; }
# The active root partition as "rootfs mmcblk0p10 179:10", read from mountinfo and sysfs.
welt_root_identity() {
  local dev s b
  dev=$(awk '$5 == "/" { print $3 }' /proc/self/mountinfo)
  for s in /sys/class/block/*/dev; do
    [ "$(cat "$s")" = "$dev" ] || continue
    b=$(basename "$(dirname "$s")")
    case $b in mmcblk0p10) echo "rootfs $b $dev" ;; mmcblk0p11) echo "rootfsb $b $dev" ;; esac
  done
}
welt_copy() { # <source> <target>: replaces the target in one rename
  mkdir -p "$(dirname "$2")" && cp "$1" "$2.welt-new" && chmod 644 "$2.welt-new" && mv "$2.welt-new" "$2"
}

# Installs id $1 from stage $2; prints WELT_REBOOT_REQUIRED when a file that needs a reboot changed.
welt_apply() {
  local f t s p changed=0
  for f in $(welt_files "$1"); do
    t=$(welt_rule $f 3)
    [ "$(welt_hash "$t")" = "$(welt_rule $f 4)" ] && continue
    s=$2/$(welt_rule $f 2)
    [ -f "$s" ] || welt_fail "нет файла $(welt_rule $f 2) в каталоге установки"
    welt_copy "$s" "$t" || welt_fail "не удалось записать $t"
    [ "$(welt_rule $f 7)" = 1 ] && changed=1
  done
  case $1 in
    time) settings put global auto_time 1 ;;
    hide-*) for p in $(welt_packages $1); do [ "$(welt_pkg_state $p)" = visible ] && pm hide $p; done ;;
    adb-autostart)
      p=$(welt_root_identity); [ -n "$p" ] || welt_fail "корневой раздел не определён"
      echo "$p" > "$2/adb-rootfs.identity" && : > "$2/rootfs.reboot-check" ;;
  esac
  [ $changed = 1 ] && echo WELT_REBOOT_REQUIRED
  return 0
}

# Saves into <backups> ($2) the originals of what id $1 changes; prints its state.txt lines.
welt_save() {
  local f t p
  for f in $(welt_files "$1"); do
    t=$(welt_rule $f 3)
    if [ -f "$t" ]; then
      mkdir -p "$2/files$(dirname "$t")" && cp "$t" "$2/files$t" || return 1
      echo "$1 file $t"
    else echo "$1 absent $t"; fi
  done
  case $1 in
    launcher) echo "$1 home $(pm get-home-activity)" ;;
    time) echo "$1 setting global auto_time $(settings get global auto_time)" ;;
    locale) echo "$1 prop persist.sys.locale $(getprop persist.sys.locale)" ;;
    timezone) echo "$1 prop persist.sys.timezone $(getprop persist.sys.timezone)" ;;
    hide-*) for p in $(welt_packages $1); do echo "$1 pkg $p $(welt_pkg_state $p)"; done ;;
    my-apps) echo "$1 apps $(pm list packages -3 | sed 's/^package://' | tr '\n' ,)" ;;
    adb-autostart) welt_root_identity > "$2/adb-autostart.rootfs.identity" ;;
  esac
}

# The backup job: originals of the selected ids, restore.sh, runtime/ and complete, packed into backup.tar.
welt_backup() { # <stage> <csv> <boot_id>
  [ "$(welt_boot)" = "$3" ] || welt_fail "загрузка ГУ изменилась"
  b=$1/backups
  rm -rf "$b" && mkdir -p "$b/runtime/scripts" "$b/files" || welt_fail "не создан каталог копии"
  for id in $(echo "$2" | tr , ' '); do
    welt_has "$WELT_IDS" "$id" || welt_fail "неизвестный компонент $id"
    welt_save "$id" "$b" >> "$b/state.txt" || welt_fail "не сохранён оригинал $id"
  done
  cp "$1/WeltInstallerHelper.jar" "$b/runtime/" && cp "$1"/scripts/*.sh "$b/runtime/scripts/" || welt_fail "runtime"
  cat > "$b/restore.sh" <<'RESTORE'
#!/system/bin/sh
# Written by the backup job of the payload stand-in: puts back the originals saved beside this file.
# WELT_POSTBOOT_CLEANUP_V1
here=$(cd "$(dirname "$0")" && pwd) || exit 1
WELT_SCRIPTS=$here/runtime/scripts
. "$WELT_SCRIPTS/lib.sh"
if [ "$1" = postboot-cleanup ]; then welt_restored "$here" && echo WELT_OK_POSTBOOT_CLEANUP; exit; fi
welt_restore "$here" && echo WELT_OK_RESTORE
RESTORE
  echo "$2 $3" > "$b/complete"
  (cd "$b" && tar -cf .backup.tar.part $(ls) && mv .backup.tar.part backup.tar) || welt_fail "архив копии"
  echo "Резервная копия: $2"
}

# Puts back what <backups> ($1) saved, for all ids or only those named after it.
welt_restore() {
  b=$1; shift; reboot=0; bootstrap=0
  while read -r id kind a c d; do
    [ $# = 0 ] || welt_has "$*" "$id" || continue
    case $kind in
      file) welt_copy "$b/files$a" "$a" || welt_fail "не возвращён $a" ;;
      absent) rm -f "$a" ;;
      prop) setprop "$a" "$c" ;;
      setting) if [ "$d" = null ]; then settings delete "$a" "$c"; else settings put "$a" "$c" "$d"; fi ;;
      pkg) case $c in hidden) pm hide "$a" ;; visible) pm unhide "$a" ;; esac >/dev/null ;;
      home) pm set-home-activity "$a" >/dev/null ;;
      apps) for p in $(pm list packages -3 | sed 's/^package://'); do
              welt_has "$(echo "$a" | tr , ' ')" "$p" || pm uninstall "$p" >/dev/null; done ;;
    esac
    if [ "$id" = adb-autostart ]; then bootstrap=1; elif welt_reboot "$id"; then reboot=1; fi
  done < "$b/state.txt"
  [ $bootstrap = 1 ] && echo WELT_ADB_RESTORE_BOOTSTRAP_REQUIRED
  [ $reboot = 1 ] && echo WELT_REBOOT_REQUIRED
  return 0
}
# 0 when the restored files match the saved originals (the check after the reboot of a restore).
welt_restored() {
  while read -r id kind a rest; do
    case $kind in
      file) [ "$(welt_hash "$a")" = "$(welt_hash "$1/files$a")" ] || welt_fail "оригинал не на месте: $a" ;;
      absent) [ ! -e "$a" ] || welt_fail "файл не удалён: $a" ;;
    esac
  done < "$1/state.txt"
}

# The WELT_SYSTEM_RO / WELT_ROOTFS_RO lines for the three mount namespaces, from their mountinfo.
welt_ro_lines() { # <stage>
  root=; [ -e "$1/rootfs.reboot-check" ] && { echo WELT_ROOTFS_CHECK_REQUIRED; root=$(welt_root_identity); }
  [ -e "$1/rootfs.reboot-check" ] && [ -z "$root" ] && return 1
  pid=$(ps | awk '$NF == "system_server" { print $2 }')
  for ns in current init system_server; do
    case $ns in current) m=/proc/self/mountinfo ;; init) m=/proc/1/mountinfo ;; *) m=/proc/$pid/mountinfo ;; esac
    for t in /system ${root:+/}; do
      awk -v ns=$ns -v t=$t -v blk="$(echo $root | cut -d' ' -f2)" '
        $5 == t { n++; if ($6 !~ /(^|,)ro(,|$)/) bad = 1
          for (i = 7; i <= NF; i++) if ($i == "-") { if ($(i + 1) != "ext4" || $(i + 3) !~ /(^|,)ro(,|$)/) bad = 1 } }
        END { if (n != 1 || bad) exit 1
          if (t == "/") print "WELT_ROOTFS_RO " ns " count=1 fs=ext4 mount=ro super=ro device=/dev/block/" blk
          else print "WELT_SYSTEM_RO " ns " count=1 fs=ext4 mount=ro super=ro" }' "$m" || return 1
    done
  done
}
