#!/bin/sh
# Stand-in for the head unit's raw partitions that the experimental patches read and write
# (rootfs, rootfsb, reserved under /dev/block/by-name), as sparse files in the device root.
# Usage: sh partitions.sh <device root>. Called by make-root.sh.
set -e
R=${1:?device root}
D="$R/dev/block/by-name"
mkdir -p "$D"
rm -f "$D/rootfs" "$D/rootfsb" "$D/reserved"
# rootfs/rootfsb: 64 MiB each, reserved: 14 MiB (the before-image sizes ExperimentalPatch demands).
truncate -s 67108864 "$D/rootfs"
truncate -s 67108864 "$D/rootfsb"
truncate -s 14680064 "$D/reserved"
# A few non-zero bytes at the offsets the patches touch (see experimental-patches.sh),
# so the originals differ from both zeros and the patch bytes.
printf 'ORIGINAL-ROOTFS-A' | dd of="$D/rootfs" bs=1 seek=1048576 conv=notrunc 2>/dev/null
printf 'ORIGINAL-ROOTFS-B' | dd of="$D/rootfsb" bs=1 seek=1048576 conv=notrunc 2>/dev/null
printf 'ORIGINAL-RESERVED' | dd of="$D/reserved" bs=1 seek=4096 conv=notrunc 2>/dev/null
