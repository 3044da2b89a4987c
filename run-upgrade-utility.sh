#!/usr/bin/env bash
# Starts the Upgrade Utility with the stand-ins it needs on a machine without devices or network:
# the FenvoRo family device stand-in on a pseudo-terminal (as the USB device), the vendor's web
# site on 127.0.0.1:8089 serving a test package, the browser engine for Mono's WebBrowser, and the
# updater. Arguments go to the program (/DEVELOP, /FORMAT). DEVICE_IDENT picks the model the
# device stand-in answers as (default "MicroLoop V5.10").
set -euo pipefail
cd "$(dirname "$0")"
dotnet build UpgradeUtility.sln -v q -nologo > /dev/null
run=$(mktemp -d)
trap 'kill $(jobs -p) 2> /dev/null; rm -rf "$run"' EXIT
mkdir "$run/site"
python3 tests/make_upgrade.py "$run/site/MicroLoop_Mk6.mdu" --devices "MicroLoop Mk6" --version 5.20
python3 tests/make_upgrade.py "$run/site/MicroLab_Mk8.mdu" --devices "MicroLab Mk8" --version 2.50
python3 tests/make_upgrade.py "$run/MicroLoop_Mk6_local.mdu" --devices "MicroLoop Mk6" --version 5.30 --backup
python3 stubs/upgrade_site.py --port 8089 --packages "$run/site" --record "$run/posts.json" > /dev/null &
python3 stubs/fenvoro_device.py --link "$run/usb" --state "$run/device.json" --ident "${DEVICE_IDENT:-MicroLoop V5.10}" > /dev/null &
for i in $(seq 50); do [ -e "$run/usb" ] && break; sleep 0.1; done
program=UpgradeUtility/bin/Debug/net48
cp stubs/Updater/bin/Debug/net48/Updater.exe "$program/"
echo "Device stand-in state: $run/device.json; a package to browse: $run/MicroLoop_Mk6_local.mdu"
DEVICE_USB_PATH="$run/usb" http_proxy=http://127.0.0.1:8089 MONO_BROWSER_ENGINE=webkit \
  MONO_PATH="$PWD/stubs/MonoWebKit/bin/Debug/net48" MONO_HELP_VIEWER="${MONO_HELP_VIEWER:-xdg-open}" \
  mono "$program/UpgradeUtility.exe" "$@"
