#!/usr/bin/env bash
# Builds the launcher, the native stand-ins and the tests, then runs the tests under Xvfb with
# the user32 stand-in, in a temp and settings folder of their own.
set -euo pipefail
cd "$(dirname "$0")/.."
stubs/build.sh
dotnet build tests/BusySimulatorLauncher.Tests -nologo -v q
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
export TMPDIR="$scratch" XDG_CONFIG_HOME="$scratch/config"
export LD_LIBRARY_PATH="$PWD/stubs/user32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/BusySimulatorLauncher.Tests/bin/Debug/net48/BusySimulatorLauncher.Tests.dll "$@"
