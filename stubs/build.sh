#!/usr/bin/env bash
# Builds the native stand-ins: the user32 library and the companion app.
set -euo pipefail
cd "$(dirname "$0")"
gcc -O2 -Wall -shared -fPIC -o user32/libuser32.so user32/user32.c -lX11 -lpthread
gcc -O2 -Wall -o panicmode-app/panicmode-app.exe panicmode-app/panicmode-app.c -lX11
