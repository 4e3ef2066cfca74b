#!/system/bin/sh
# WELT payload placeholder: NTP time sync script
echo ntp-sync
