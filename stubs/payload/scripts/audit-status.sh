#!/system/bin/sh
# Stand-in for the payload's component audit on the head unit: sh audit-status.sh <audit dir>.
# Prints the zones of the unit and one status per component, read from the unit's files, props, settings, packages.
. "$(dirname "$0")/lib.sh"
echo WELT_AUDIT_PROGRESS bootstrap
[ -n "$1" ] && [ -f "$1/WeltInstallerHelper.jar" ] || welt_fail "нет служебных файлов проверки"
echo WELT_AUDIT_PROGRESS timezones
sed 's/^/WELT_TIMEZONE /' /system/usr/share/zoneinfo/tzlist
echo "WELT_CURRENT_TIMEZONE $(getprop persist.sys.timezone)"
echo WELT_TIMEZONES_COMPLETE
for id in $WELT_IDS; do
  echo "WELT_AUDIT_PROGRESS $id"
  echo "WELT_STATUS $id $(welt_status $id)"
done | tee "$1/last-check.txt"
echo WELT_STATUS_COMPLETE
