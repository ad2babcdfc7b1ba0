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
  printf '[general]\r\nscreencapture=0\r\nODO_VER_=2.4.1.0017\r\n' > "/Hard Disk/miniZ/miniz.ini"
  mkdir -p "/Hard Disk/Wireless" "/Hard Disk/MailBox/Inbox" "/Hard Disk/MailBox/Outbox"
  mkdir -p "/Hard Disk/miniZ/rxMaps"
  mkdev "/MailBox"
  mkdir -p /MailBox/Inbox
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
     /MailBox/Inbox/north.zip manifest.txt North_Field.shp North_Field.shx North_Field.dbf)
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
*)
  sed -n '2,10p' "$0"; exit 2 ;;
esac
