#!/system/bin/sh
# Stand-in for the payload's experimental patch script (recovery / Bootmonitor) on the head unit.
# Usage: sh experimental-patches.sh <prepare|apply|verify|restore|cleanup> <stage> <recovery|bootmonitor> [index sha256]
# Works on the stand-in partitions of stubs/headunit/partitions.sh; the patch bytes are fixed
# patterns per kind (no real firmware content).
[ -f "$(dirname "$0")/payload-rules.sh" ] && . "$(dirname "$0")/payload-rules.sh"
if ! type welt_unit_profile >/dev/null 2>&1; then
  welt_unit_profile() {
    case "$(getprop ro.product.model)" in CQ1301|CQ1301-AA) ;; *) return 0 ;; esac
    case "$(getprop ro.build.fingerprint)" in
      HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys) echo cq1301-29 ;;
      HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys) echo cq1301-66 ;;
    esac
  }
fi
action=$1 stage=$2 kind=$3 ack=$4

xp_fail() { echo "WELT_EXPERIMENTAL_ERROR action=$action patch=$kind reason=$1"; exit 1; }
xp_precheck() {
  echo "WELT_EXPERIMENTAL_PRECHECK result=failed action=prepare backup_started=0 changes_started=0 reason=$1"
  exit 3
}
xp_sha() { sha256sum "$1" | cut -d' ' -f1; }
xp_size() { stat -c %s "$1"; }
# Copy <len> bytes at <offset> of file $1 into $4, or to stdout without $4.
xp_readat() {
  if [ $(($2 % 1048576)) -eq 0 ] && [ $(($3 % 1048576)) -eq 0 ]; then
    dd if="$1" ${4:+"of=$4"} bs=1048576 skip=$(($2 / 1048576)) count=$(($3 / 1048576)) 2>/dev/null
  else
    dd if="$1" ${4:+"of=$4"} bs=1 skip="$2" count="$3" 2>/dev/null
  fi
}
# Write file $3 at <offset> $2 of partition $1 in place.
xp_writeat() {
  if [ $(($2 % 1048576)) -eq 0 ] && [ $(($(xp_size "$3") % 1048576)) -eq 0 ]; then
    dd if="$3" of="$1" bs=1048576 seek=$(($2 / 1048576)) conv=notrunc 2>/dev/null
  else
    dd if="$3" of="$1" bs=1 seek="$2" conv=notrunc 2>/dev/null
  fi && sync
}

case "$kind" in recovery|bootmonitor) ;; *) xp_fail unknown-kind ;; esac
case "$stage" in /data/local/tmp/welt-installer-*) ;; *) xp_fail bad-stage ;; esac
case "$stage" in *..*|*' '*) xp_fail bad-stage ;; esac
E=$stage/experimental
P=/dev/block/by-name
ROOTFS_SIZE=67108864 RESERVED_SIZE=14680064
# Patched areas: one block in rootfs and rootfsb, plus the reserved area.
BLOCK_OFF=1048576
if [ "$kind" = recovery ]; then
  BLOCK_LEN=4 RES_OFF=0 RES_LEN=$RESERVED_SIZE
else
  BLOCK_LEN=2296 RES_OFF=4096 RES_LEN=1
fi
NAMES="kind.txt identity.txt backup/identity.txt backup/hashes.txt backup/rootfs.before.img
backup/rootfsb.before.img backup/reserved.before.img rootfs.patch.bin rootfs.original.bin
rootfsb.patch.bin rootfsb.original.bin reserved.patch.bin plan.txt"

xp_identity() {
  echo "serial=$(getprop ro.serialno)"
  echo "model=$(getprop ro.product.model)"
  echo "fingerprint=$(getprop ro.build.fingerprint)"
  echo "profile=$(welt_unit_profile)"
}

# Line $1 repeated into file $3 up to $2 bytes (no pipe: the unit's shell may ignore SIGPIPE).
xp_repeat() {
  echo "$1" > "$3.rep"
  while [ "$(xp_size "$3.rep")" -lt "$2" ]; do cat "$3.rep" "$3.rep" > "$3.rep2" && mv "$3.rep2" "$3.rep"; done
  head -c "$2" "$3.rep" > "$3"; rm -f "$3.rep"
}

# The patch bytes for partition $1 into file $2.
xp_makepatch() {
  case "$kind:$1" in
    recovery:rootfs) printf 'WRCA' > "$2" ;;
    recovery:rootfsb) printf 'WRCB' > "$2" ;;
    recovery:reserved) xp_repeat WELT-RECOVERY-RESERVED "$RES_LEN" "$2" ;;
    bootmonitor:rootfs) xp_repeat WELT-BOOTMONITOR-A "$BLOCK_LEN" "$2" ;;
    bootmonitor:rootfsb) xp_repeat WELT-BOOTMONITOR-B "$BLOCK_LEN" "$2" ;;
    bootmonitor:reserved) printf 'M' > "$2" ;;
  esac
}

# The staged index must hash to the acknowledgement and every listed file to its line.
xp_check_backup() {
  [ -n "$ack" ] && [ -f "$E/backup-index.txt" ] || xp_fail no-index
  [ "$(xp_sha "$E/backup-index.txt")" = "$ack" ] || xp_fail index-mismatch
  while IFS='|' read -r h s n; do
    [ -n "$n" ] || continue
    f=$stage/$n
    [ -f "$f" ] && [ "$(xp_size "$f")" = "$s" ] && [ "$(xp_sha "$f")" = "$h" ] || xp_fail "file-mismatch:$n"
  done < "$E/backup-index.txt"
  [ "$(cat "$E/kind.txt")" = "$kind" ] || xp_fail kind-mismatch
  [ "$(xp_identity)" = "$(cat "$E/identity.txt")" ] || xp_fail other-unit
}

# 0 when partition $1 holds file $2 at offset $3.
xp_holds() {
  xp_readat "$P/$1" "$3" "$(xp_size "$2")" "$E/.probe" && cmp -s "$E/.probe" "$2"
  r=$?; rm -f "$E/.probe"; return $r
}

xp_ok() { echo "WELT_EXPERIMENTAL_OK action=$action patch=$kind"; }

case "$action" in
prepare)
  [ -n "$(welt_unit_profile)" ] || xp_precheck unsupported-unit
  for p in rootfs rootfsb reserved; do
    want=$ROOTFS_SIZE; [ $p = reserved ] && want=$RESERVED_SIZE
    [ -f "$P/$p" ] && [ "$(xp_size "$P/$p")" = "$want" ] || xp_precheck "missing-partition:$p"
  done
  [ -e "$E" ] && xp_precheck stage-exists
  mkdir -p "$E/backup" || xp_fail mkdir
  echo "$kind" > "$E/kind.txt"
  xp_identity > "$E/identity.txt"
  {
    echo "boot_id=$(cat /proc/sys/kernel/random/boot_id)"
    for p in rootfs rootfsb reserved; do echo "$p=$P/$p $(xp_size "$P/$p")"; done
  } > "$E/backup/identity.txt"
  for p in rootfs rootfsb reserved; do
    xp_readat "$P/$p" 0 "$(xp_size "$P/$p")" "$E/backup/$p.before.img" || xp_fail "read:$p"
  done
  (cd "$E/backup" && sha256sum rootfs.before.img rootfsb.before.img reserved.before.img) > "$E/backup/hashes.txt"
  for p in rootfs rootfsb; do
    xp_makepatch $p "$E/$p.patch.bin"
    xp_readat "$P/$p" $BLOCK_OFF $BLOCK_LEN "$E/$p.original.bin" || xp_fail "read:$p"
  done
  xp_makepatch reserved "$E/reserved.patch.bin"
  # Refuse a unit that already carries this patch: its backup would not hold the originals.
  for p in rootfs rootfsb; do
    cmp -s "$E/$p.patch.bin" "$E/$p.original.bin" && { rm -rf "$E"; xp_precheck already-patched; }
  done
  {
    echo "kind=$kind"
    for p in rootfs rootfsb; do echo "write $P/$p offset=$BLOCK_OFF bytes=$BLOCK_LEN sha256=$(xp_sha "$E/$p.patch.bin")"; done
    echo "write $P/reserved offset=$RES_OFF bytes=$RES_LEN sha256=$(xp_sha "$E/reserved.patch.bin")"
  } > "$E/plan.txt"
  : > "$E/backup-index.txt.part"
  for n in $NAMES; do
    echo "$(xp_sha "$E/$n")|$(xp_size "$E/$n")|experimental/$n" >> "$E/backup-index.txt.part"
  done
  mv "$E/backup-index.txt.part" "$E/backup-index.txt"
  for n in $NAMES backup-index.txt; do
    echo "WELT_EXPERIMENTAL_FILE experimental/$n $(xp_size "$E/$n") $(xp_sha "$E/$n")"
  done
  echo "WELT_EXPERIMENTAL_READY $(xp_sha "$E/backup-index.txt")"
  xp_ok
  ;;
apply)
  xp_check_backup
  # The partitions must still hold what the backup saved.
  for p in rootfs rootfsb; do xp_holds $p "$E/$p.original.bin" $BLOCK_OFF || xp_fail "changed-since-backup:$p"; done
  xp_readat "$E/backup/reserved.before.img" $RES_OFF $RES_LEN "$E/.reserved" || xp_fail read
  xp_holds reserved "$E/.reserved" $RES_OFF || { rm -f "$E/.reserved"; xp_fail changed-since-backup:reserved; }
  rm -f "$E/.reserved"
  for p in rootfs rootfsb; do xp_writeat "$P/$p" $BLOCK_OFF "$E/$p.patch.bin" || xp_fail "write:$p"; done
  xp_writeat "$P/reserved" $RES_OFF "$E/reserved.patch.bin" || xp_fail write:reserved
  xp_ok
  ;;
verify)
  [ -n "$ack" ] && [ "$(xp_sha "$E/backup-index.txt")" = "$ack" ] || xp_fail index-mismatch
  for p in rootfs rootfsb; do xp_holds $p "$E/$p.patch.bin" $BLOCK_OFF || xp_fail "not-patched:$p"; done
  xp_holds reserved "$E/reserved.patch.bin" $RES_OFF || xp_fail not-patched:reserved
  xp_ok
  ;;
restore)
  xp_check_backup
  for p in rootfs rootfsb; do
    [ "$(xp_sha "$E/$p.original.bin")" = "$(xp_readat "$E/backup/$p.before.img" $BLOCK_OFF $BLOCK_LEN | sha256sum | cut -d' ' -f1)" ] ||
      xp_fail "original-differs:$p"
  done
  xp_readat "$E/backup/reserved.before.img" $RES_OFF $RES_LEN "$E/.reserved" || xp_fail read
  for p in rootfs rootfsb; do xp_writeat "$P/$p" $BLOCK_OFF "$E/$p.original.bin" || xp_fail "write:$p"; done
  xp_writeat "$P/reserved" $RES_OFF "$E/.reserved" || xp_fail write:reserved
  for p in rootfs rootfsb; do xp_holds $p "$E/$p.original.bin" $BLOCK_OFF || xp_fail "not-restored:$p"; done
  xp_holds reserved "$E/.reserved" $RES_OFF || xp_fail not-restored:reserved
  rm -f "$E/.reserved"
  xp_ok
  ;;
cleanup)
  [ -L "$E" ] && xp_fail link
  rm -rf "$E"
  [ ! -e "$E" ] || xp_fail cleanup
  xp_ok
  ;;
*) xp_fail unknown-action ;;
esac
