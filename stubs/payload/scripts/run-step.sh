#!/system/bin/sh
# Stand-in for the payload's install step runner on the head unit: sh run-step.sh <step> <stage> [arg].
# Every answer is computed from the unit's state; the marker lines are those the installer parses.
. "$(dirname "$0")/lib.sh"
step=$1 stage=$2 arg=$3
case $stage in /data/local/tmp/welt-installer-*[!A-Za-z0-9-]*|"") welt_fail "неверный каталог установки" ;;
  /data/local/tmp/welt-installer-*) ;; *) welt_fail "неверный каталог установки" ;; esac
[ -f "$stage/.client-owner" ] || welt_fail "каталог установки не принадлежит установщику"
ok() { echo "WELT_OK $step"; }
# Removes the uploaded payload files; backups/ and the root identity stay.
release() {
  printf '%s\n' "$WELT_RULES" | while read -r id file rest; do [ -n "$file" ] && rm -f "$stage/$file"; done
  rm -rf "$stage/manifest.json" "$stage/telemetry-readers.json" "$stage"/*.part-* "$stage"/.postboot-* "$stage/.backup-job"
  rmdir "$stage/files" 2>/dev/null
  return 0
}

case $step in
plan-space|plan-space-no-backup)
  need=16777216
  for id in $(echo "$arg" | tr , ' '); do
    welt_supported "$id" || welt_fail "«$id» не поддерживается этой ГУ ($(getprop ro.product.model))"
    if [ -n "$(welt_files "$id")" ] && welt_files_current "$id"; then echo "WELT_NO_UPLOAD=$id"; continue; fi
    for f in $(welt_files "$id"); do
      need=$((need + $(welt_rule $f 5)))
      t=$(welt_rule $f 3)
      [ $step = plan-space ] && [ -f "$t" ] && need=$((need + $(stat -c %s "$t")))
    done
  done
  free=$(welt_space /data)
  if [ "$free" -lt "$need" ]; then echo "WELT_NO_SPACE path=/data required=$need available=$free"; exit 1; fi
  ok ;;
preflight)
  [ -n "$(welt_unit_profile)" ] || welt_fail "ГУ не поддерживается: $(getprop ro.product.model) $(getprop ro.build.fingerprint)"
  [ "$(id -u)" = 0 ] || welt_fail "нет прав root"
  welt_ro_lines "$stage" >/dev/null || welt_fail "/system не в режиме только чтения"
  ok ;;
prepare-no-backup) [ -n "$arg" ] || welt_fail "пустой выбор"; ok ;;
release-no-backup) rm -rf "$stage" && ok ;;
release-staging|release-failed-uploads) release; ok ;;
whitelist-check)
  if welt_current whitelist; then echo WHITELIST=0; ok; else echo WHITELIST=1; welt_fail "установка приложений запрещена списком ГУ"; fi ;;
home)
  pm set-home-activity "$WELT_HOME_ACTIVITY" >/dev/null
  [ "$(pm get-home-activity)" = "$WELT_HOME_ACTIVITY" ] || { echo WELT_HOME_UNCONFIRMED; exit 1; }
  ok ;;
locale) setprop persist.sys.locale "$WELT_LOCALE"; welt_current locale || welt_fail "локаль не применена"; ok ;;
timezone)
  grep -qx "$arg" /system/usr/share/zoneinfo/tzlist || welt_fail "часового пояса $arg нет на ГУ"
  setprop persist.sys.timezone "$arg"; [ "$(getprop persist.sys.timezone)" = "$arg" ] || welt_fail "пояс не применён"; ok ;;
my-apps)
  if [ -z "$(welt_myapps)" ]; then
    echo "WELT_ACTION_REQUIRED: вставьте в ГУ флешку с APK в каталоге myapps"
  else
    for a in $(welt_myapps); do
      echo "WELT_MY_APPS_BEGIN path=$a"
      pm install -r "$a" || echo "WELT_ACTION_REQUIRED: не установлен $a"
    done
  fi
  ok ;;
postboot-verify)
  [ "$(welt_boot)" = "$arg" ] || welt_fail "boot_id не совпал"
  [ ! -e "$stage/reboot.blocked" ] || { echo "WELT_REBOOT_BLOCKED: reboot.blocked"; exit 1; }
  welt_ro_lines "$stage" || { echo "WELT_REBOOT_BLOCKED: раздел не в режиме только чтения"; exit 1; }
  if [ "$4" = 1 ]; then welt_current whitelist && echo WHITELIST=0 || echo WHITELIST=1; fi
  echo WELT_REBOOT_SAFE; ok; echo "WELT_STEP_EXIT step=$step status=0" ;;
postboot-cleanup) rm -f "$stage"/*.part-* "$stage/carservice-diagnostic.bin"; ok ;;
carservice-diagnostic)
  t=$(welt_rule carservice 3) e=$(welt_rule carservice 4)
  n=$(stat -c %s "$t" 2>/dev/null || echo 0)
  if [ "$n" -lt 52 ] || [ "$n" -gt 1048576 ] || [ "$(head -c 7 "$t" | od -An -tx1 | tr -d ' \n')" != 7f454c46010101 ]; then
    echo "WELT_CARSERVICE_DIAGNOSTIC status=unavailable"
  elif [ "$(welt_hash "$t")" = "$e" ]; then echo "WELT_CARSERVICE_DIAGNOSTIC status=matched"
  else
    cp "$t" "$stage/carservice-diagnostic.bin" || welt_fail "копия не создана"
    echo "WELT_CARSERVICE_DIAGNOSTIC source=disk bytes=$n sha256=$(welt_hash "$stage/carservice-diagnostic.bin") expected=$e"
  fi
  ok ;;
backup) welt_fail "резервную копию создаёт фоновое задание WeltBackupJob" ;;
rollback-*)
  [ -f "$stage/backups/complete" ] || welt_fail "нет резервной копии"
  welt_restore "$stage/backups" "${step#rollback-}" && ok ;;
*-verify)
  id=${step%-verify}; welt_has "$WELT_IDS" "$id" || welt_fail "неизвестный шаг $step"
  welt_current "$id" || welt_fail "«$id» не совпадает с набором установки"
  ok ;;
*)
  welt_has "$WELT_IDS" "$step" || welt_fail "неизвестный шаг $step"
  welt_apply "$step" "$stage" && ok ;;
esac
