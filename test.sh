#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-in server and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
. ./setup.sh
stubs/publish.sh serve
dotnet test Launchers.slnx --no-build -nologo "$@"
