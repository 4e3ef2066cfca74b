#!/system/bin/sh
# Stand-in for the payload's shared rule table, sourced by the unit-side scripts (and experimental-patches.sh).
# One row per payload file: id file target sha256 bytes package reboot(0/1) profiles(all|p1,p2) factory(1: the
# target exists on a factory unit). sha256 and bytes are rewritten by stubs/update-manifest.py.
WELT_RULES='
whitelist-recovery files/app_whitelist.xml /system/etc/app_whitelist.xml 258c6bd207b5705a7519654643b8fcffce36ae2a512ada05ab6b4029549995f9 122 - 0 all 1
adb-init-board files/init.j6headunitboard.rc /init.j6headunitboard.rc be0a48c172455b3f45fce8b2d97f716012ed5ec07ace7b496f8aed8f56fe5e51 90 - 1 all 1
adb-init-rule files/init.welt-adb.rc /init.welt-adb.rc de80800dbc6d669bf3395c3a370c2f56353efbf764a747d7b2f781fa31b7b8ff 118 - 1 all 0
launcher WeltLauncher.apk /system/priv-app/WeltLauncher/WeltLauncher.apk d35e05d334d842b3b67f31e8f9369785e87e15eec3026d5b538b79ec095a7dfb 86 com.welt.launcher 0 all 0
systemui WeltSystemUI.apk /system/priv-app/SystemUI/SystemUI.apk 468352419f13c72fb17df1b3779667b4ca290c216dd55a30852ea555cea6b465 93 com.android.systemui 1 all 1
vehicle WeltVehicleCenter.apk /system/app/VehicleCenter/VehicleCenter.apk 3c00403a66ec3d56b3f7de2dfd10ccda98e63e83eb049fa8cceddfad5abd01ad 98 com.hu.vehiclecenter 0 all 1
settings WeltSettings.apk /system/priv-app/Settings/Settings.apk 4ff2d93b7462f66ad3d5a31c19e1ef35020cb2aa5c9289c6c0573de2ecbe8990 93 com.android.settings 0 all 1
dvr WeltDvr.apk /system/app/Dvr/Dvr.apk 7353b25443fa0ec2722b0ba29fe9a9b8b77387d71c1c4ceb4606dd2043fdec66 74 com.hu.dvr 0 all 1
carservice files/carservice /system/bin/carservice 9a36402cbd2fbad97885cee0e076826dba3bba7641f4d542214def8aa1a89183 107 - 1 all 1
ntp-probe files/welt-ntp-probe.sh /system/bin/welt-ntp-probe 3431ad90392c1e7a73aab31399f32527c9ed6c5d4c14919528af6a546a4b6840 70 - 0 all 0
ntp-script files/welt-ntp.sh /system/etc/welt-ntp.sh 40b4bc3d444248b2ebd382f85f4b4835ff72a45c1ec719c4c19b59ba70db34f8 80 - 0 all 0
assistant WeltAssistant.apk /system/app/Assistant/Assistant.apk 9169d98feab2b969ddb10ebb9dee8b346c14e30735140d542ed50aaadd266c1b 86 com.hu.assistant 0 all 1
radio WeltMusic.apk /system/app/Music/Music.apk 5516b27ca62d9c825eac18899402daab99cd80145f016e4e9aaeb3c06cac0c0f 78 com.hu.music 0 all 1
open-headunit OpenHeadUnit.apk /system/app/OpenHeadUnit/OpenHeadUnit.apk ae9beb17631efc1da2ffea71dad6cd47e7429bb13b69946732e0bc38ba225fac 85 org.openheadunit 0 cq1301-66 0
mic-gain files/bt_mic_gain.conf /system/etc/bt_mic_gain.conf 33a7a8f26a94d81505d24cf7cbae9b5ba52924e313a3923667ce20d0af081726 87 - 0 all 1
mic-gain-wbs files/bt_mic_gain_wbs.conf /system/etc/bt_mic_gain.conf ce30528b28b9dd3181f1c788329fab3b26f9f79309de51901c6a3b7f4cc1b15e 98 - 0 all 1
'
# The 18 ids the audit reports, in the order of its progress lines.
WELT_IDS='whitelist adb-autostart launcher systemui vehicle settings dvr carservice time locale timezone assistant radio open-headunit mic-gain hide-apps hide-activation my-apps'
WELT_HOME_ACTIVITY=com.welt.launcher/.HomeActivity
WELT_HIDE_APPS='com.hu.appstore com.hu.news com.hu.weather'
WELT_HIDE_ACTIVATION='com.wm.activation'
WELT_LOCALE=ru-RU
WELT_FACTORY_TIMEZONE=Asia/Shanghai
WELT_FINGERPRINT=HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/

# Field $2 (1-9, see above) of the row for payload id $1.
welt_rule() { printf '%s\n' "$WELT_RULES" | awk -v id="$1" -v n="$2" '$1 == id { print $n; exit }'; }

# The unit profile from model and fingerprint: cq1301-29, cq1301-66, or nothing for an unknown unit.
welt_unit_profile() {
  case "$(getprop ro.product.model)" in CQ1301|CQ1301-AA) ;; *) return 0 ;; esac
  case "$(getprop ro.build.fingerprint)" in
    "${WELT_FINGERPRINT}29:user/dev-keys") echo cq1301-29 ;;
    "${WELT_FINGERPRINT}66:user/dev-keys") echo cq1301-66 ;;
  esac
}

# 0 on a unit that takes the wideband microphone file (the same rule as the installer's).
welt_wideband() {
  case "$(getprop ro.product.model):$(getprop ro.build.fingerprint)" in
    "CQ1301:${WELT_FINGERPRINT}29:user/dev-keys"|CQ1301:"${WELT_FINGERPRINT}66:user/dev-keys"|\
    "CQ1301-AA:${WELT_FINGERPRINT}66:user/dev-keys") return 0 ;;
  esac
  return 1
}
