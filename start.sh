#!/usr/bin/env bash
# Starts a launcher under Mono against the stand-in servers: ./start.sh apex | ./start.sh veldelia
# A build is published first only when none is (stubs/publish.sh publishes newer ones).
set -euo pipefail
cd "$(dirname "$0")"
. ./setup.sh
state=${STUBS_DIR:-/tmp/launcher-stubs}
case "${1:-}" in
    apex)
        [ -f "$state/www/apex/version.json" ] || stubs/publish.sh apex 1.0.0
        stubs/publish.sh serve
        APEX_UPDATE_SERVER=http://127.0.0.1:18080 exec mono src/ApexLauncher/bin/Debug/net48/ApexLauncher.exe ;;
    veldelia)
        [ -f "$state/www/veldelia/manifest.json" ] || stubs/publish.sh veldelia 1
        stubs/publish.sh serve
        cp "$state/trust.json" src/VeldeLia/bin/Debug/net48/trust.json
        exec mono src/VeldeLia/bin/Debug/net48/VeldeLia.Launcher.exe ;;
    *) echo "usage: ./start.sh apex|veldelia" >&2; exit 2 ;;
esac
