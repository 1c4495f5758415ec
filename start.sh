#!/usr/bin/env bash
# Builds the launcher and the stand-ins, starts the update server stand-in and then the launcher.
# Without DISPLAY, it first starts Xvfb and trayer (as the system tray) on a free display.
set -euo pipefail
cd "$(dirname "$0")"
stubs/build.sh
dotnet build src -nologo -v q
output=src/bin/Debug/net48
mkdir -p "$output/installer-resources/windows/app"
cp stubs/panicmode-app/panicmode-app.exe "$output/installer-resources/windows/app/"
trap 'kill $(jobs -p) 2>/dev/null' EXIT

if [ -z "${DISPLAY:-}" ]; then
    display=99
    while [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
    Xvfb ":$display" -screen 0 1280x800x24 >/dev/null 2>&1 &
    export DISPLAY=":$display"
    sleep 1
    trayer >/dev/null 2>&1 &
    sleep 1
    echo "Started Xvfb and trayer on DISPLAY=$DISPLAY"
fi

# The port is the one that stubs/launcher-config.json names as ApiOrigin.
python3 stubs/update-server/update_server.py 8765 "${UPDATE_SERVER_VERSION:-1.3.0}" &
BUSY_SIMULATOR_LAUNCHER_CONFIG="$PWD/stubs/launcher-config.json" \
LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    mono "$output/BusySimulatorLauncher.exe"
