#!/bin/bash
# Lays out the device's folders on this machine, starts a program against the stand-ins, and
# removes what it made when the program ends. Run from the checkout, after `make build`.
#   bash stubs/device.sh transportmanager [port]   the Sellelin server stand-in and TransportManager
#   bash stubs/device.sh packagemanager            PackageManager, a package in its inbox
#   bash stubs/device.sh installmfctng [script]    installmfctng on a device with a USB drive
# The device's paths are folders under / (DESIGN: device paths under Mono); each run's messages
# queues live in a fresh folder (MESSAGINGCE_DIR, printed; give it to share another run's) that
# the field-computer tool uses:
#   MESSAGINGCE_DIR=<that folder> mono stubs/FieldComputer/bin/Debug/net48/FieldComputer.exe ...
set -euo pipefail
cd "$(dirname "$0")/.."
here=$PWD
export MONO_IOMAP=all
made=()
run=$(mktemp -d)
export MESSAGINGCE_DIR=${MESSAGINGCE_DIR:-$run/queues} COREDLL_VPN_LINK=$run/vpn-link COREDLL_VPN_ACCOUNTS=$run/server
cleanup() {
  [ -n "${pids:-}" ] && kill $pids 2>/dev/null || true
  for p in "${made[@]}"; do rm -rf "$p"; done
  rm -rf "$run"
}
trap cleanup EXIT INT TERM

# mkdev <device folder> [link ...]: makes the folder (if absent) and the case spellings linking to it
mkdev() {
  local dir=$1; shift
  if [ ! -e "$dir" ]; then mkdir -p "$dir"; made+=("$dir"); fi
  for l in "$@"; do [ -e "$l" ] || { ln -s "$(basename "$dir")" "$l"; made+=("$l"); }; done
}

# x <command>: runs a window program on $DISPLAY, else under Xvfb
x() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }

hard_disk() {
  mkdev "/Hard Disk" "/hard disk"
  mkdev "/Hard Disk/miniZ" "/Hard Disk/miniz"
  echo "stand-in field application" > "/Hard Disk/miniZ/miniz.exe"
  printf 'general.exeVersion=2.4.1\r\ngeneral.hwVersion=CZ-4\r\ngeneral.screencapture=0\r\nODO_VER_2.4.1.0017\r\n' > "/Hard Disk/miniZ/miniz.ini"
  mkdir -p "/Hard Disk/Wireless" "/Hard Disk/MailBox/Inbox" "/Hard Disk/MailBox/Outbox"
  mkdir -p "/Hard Disk/miniZ/rxMaps"
}

case "${1:-}" in
transportmanager)
  port=${2:-8080}
  hard_disk
  cat > "/Hard Disk/Wireless/WirelessDNS.xml" <<XML
<WirelessDNSNames>
  <site><name>WIRELESS_VPN_SERVER</name><address>http://127.0.0.1:$port</address><status>T</status></site>
  <site><name>WIRELESS_REMOTE_SERVICE</name><address>http://127.0.0.1:$port</address><status>T</status></site>
  <site><name>WIRELESS_FILE_TRANSFER</name><address>http://127.0.0.1:$port</address><status>T</status></site>
</WirelessDNSNames>
XML
  printf '<settings><debug-mode>true</debug-mode><poll-time-min>5</poll-time-min></settings>\n' > "/Hard Disk/Wireless/settings.xml"
  echo "field data $(date)" > "/Hard Disk/MailBox/Outbox/asapplied.zip"
  mono stubs/SellelinServer/bin/Debug/net48/SellelinServer.exe "$run/server" "$port" & pids="$!"
  mono stubs/FieldComputer/bin/Debug/net48/FieldComputer.exe listen & pids="$pids $!"
  echo "MESSAGINGCE_DIR=$MESSAGINGCE_DIR"
  cd 004_CompactFrameworkTransportManager/src/bin/Debug/net48
  x mono TransportManager.exe
  ;;
packagemanager)
  hard_disk
  pkg=$run/package && mkdir -p "$pkg"
  printf 'PackageType=VRA\r\nPackageSizeInBytes=1024\r\n' > "$pkg/manifest.txt"
  for e in shp shx dbf; do echo "field $e" > "$pkg/North_Field.$e"; done
  (cd "$pkg" && python3 -c 'import sys,zipfile; z=zipfile.ZipFile(sys.argv[1],"w"); [z.write(f) for f in sys.argv[2:]]' \
     "/Hard Disk/MailBox/Inbox/north.zip" manifest.txt North_Field.shp North_Field.shx North_Field.dbf)
  mono stubs/FieldComputer/bin/Debug/net48/FieldComputer.exe listen & pids="$!"
  echo "MESSAGINGCE_DIR=$MESSAGINGCE_DIR"
  cd 003_CompactFrameworkPackageManager/src/bin/Debug/net48
  # PackageManager starts \hard disk\Wireless\PackageUtility.exe without the shell: Mono looks
  # for it there, and runs that name literally, relative to the working directory.
  pu="\\hard disk\\Wireless\\PackageUtility.exe"
  cp "$here/stubs/PackageUtility/bin/Debug/net48/PackageUtility.exe" "/Hard Disk/Wireless/"
  install -m 755 "$here/stubs/PackageUtility/bin/Debug/net48/PackageUtility.exe" "$pu"
  made+=("$PWD/$pu")
  x mono PackageManager.exe
  ;;
installmfctng)
  hard_disk
  launched=stubs/Launched/bin/Debug/net48/Launched.exe
  cp $launched "/Hard Disk/miniZ/miniZ.exe"
  cp $launched "/Hard Disk/miniZ/Inifile_Editor.exe"
  mkdev "/Windows"
  cp $launched /Windows/explorer.exe
  mkdev "/USB Hard Disk" "/usb hard disk"
  mkdir -p "/USB Hard Disk/bootInstall" "/USB Hard Disk/CruizerInstall" "/USB Hard Disk/GalroniaInstall"
  printf 'zip=1\r\npm=1\r\nimage\r\n' > "/USB Hard Disk/bootInstall/czinstaller.ini"
  printf 'State=0\r\n' > "/USB Hard Disk/bootInstall/image.ini"
  cp $launched "/USB Hard Disk/CruizerInstall/installer.exe"
  printf 'copy "miniZ.exe" "\\Hard Disk\\miniZ"\r\ncopy "debug.dll" "-1"\r\n' > "/USB Hard Disk/CruizerInstall/cruizer-2.5.installer"
  printf 'copy "Galronia.exe" "\\Hard Disk\\galronia"\r\n' > "/USB Hard Disk/GalroniaInstall/galronia-1.0.installer"
  for b in xldr eboot nk; do head -c 700000 /dev/urandom > "/USB Hard Disk/$b.bin"; done
  echo "field log" > "/Hard Disk/miniZ/field.log"
  export COREDLL_NAND_DIR=$run/nand RAVENCAN_STATUS_CH0=65 RAVENCAN_STATUS_CH1=40
  mkdir -p "$COREDLL_NAND_DIR"
  cd 001_installmfctng/src/bin/Debug/net48
  x mono installmfctng.exe ${2:+"$2"}
  ;;
*)
  sed -n '2,10p' "$0"; exit 2 ;;
esac
