#!/system/bin/sh
# WELT payload placeholder: NTP probe
echo ntp-probe
