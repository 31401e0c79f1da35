#!/usr/bin/env bash
# Starts the session helper under Mono. Where no display runs, it first starts Xvfb and Debian's
# trayer, which stand in for the Windows desktop and its notification area.
set -euo pipefail
cd "$(dirname "$0")/.."

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:42
    Xvfb "$DISPLAY" -screen 0 1024x768x24 &
    sleep 1
    trayer --edge bottom --align left &
    sleep 1
fi

exec mono AppGuard.SessionHelper/bin/Debug/net48/AppGuard.SessionHelper.exe
