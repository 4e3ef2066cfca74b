#!/system/bin/sh
# Stand-in for the payload's /data/local/tmp cleanup, sent inline by the installer (sh -c <this> sh <serial> <fingerprint>).
cd /data/local/tmp || exit 1
rm -rf -- * .[!.]* ..?* 2>/dev/null
[ -z "$(ls -A)" ] || { echo "WELT_ERROR: /data/local/tmp не очищен"; ls -A; exit 1; }
echo WELT_OK clean-tmp
