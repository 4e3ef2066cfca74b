#!/system/bin/sh
# Stand-in for the payload's USB copy: sh usb-apk-copy.sh <stage> <apk> <sha256> copies the stick's
# welt_installer/<apk> into the stage when its SHA-256 matches; otherwise the installer uploads it over ADB.
stage=$1 apk=$2 sha=$3 src=/storage/usb0/welt_installer/$2
case $apk in */*|*..*|*' '*) apk= ;; [A-Za-z0-9]*.apk) ;; *) apk= ;; esac
case $stage in /data/local/tmp/welt-installer-*) ;; *) apk= ;; esac
[ -n "$apk" ] || { echo WELT_USB_APK_FALLBACK; exit 0; }
if [ -f "$src" ] && [ "$(sha256sum "$src" | cut -d' ' -f1)" = "$sha" ] && cp "$src" "$stage/$apk.usb-part" &&
   [ "$(sha256sum "$stage/$apk.usb-part" | cut -d' ' -f1)" = "$sha" ] && mv "$stage/$apk.usb-part" "$stage/$apk"; then
  echo WELT_USB_APK_COPIED
else
  rm -f "$stage/$apk.usb-part"
  echo WELT_USB_APK_FALLBACK
fi
