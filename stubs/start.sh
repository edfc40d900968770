#!/usr/bin/env bash
# Starts FendeVoWebSetup.exe on this Linux machine as a user starts it on Windows: builds it and the
# Windows 10 stand-in, starts the update-server stand-in with RELEASE_FILE, points the program at it
# through TALDAVIK_UPDATE_URL, and runs it under Mono (under xvfb-run when there is no display).
# Usage: stubs/start.sh RELEASE_FILE VERSION SIGNATURE [program options such as --silent]
set -eu
release=$(realpath "$1") version=$2 signature=$3
shift 3
cd "$(dirname "$0")/.."
gcc -shared -fPIC -o stubs/win10_uname.so stubs/win10_uname.c -ldl
dotnet build -nologo -v q src >/dev/null
coproc SERVER { exec python3 stubs/update_server.py "$release" "$version" "$signature"; }
trap 'kill $SERVER_PID' EXIT
read -r port <&"${SERVER[0]}"
display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
TALDAVIK_UPDATE_URL=http://127.0.0.1:$port/office/api/manifest.json LD_PRELOAD=$PWD/stubs/win10_uname.so \
    "${display[@]}" mono src/bin/Debug/net48/FendeVoWebSetup.exe "$@"
