#!/usr/bin/env bash
# Starts Galtevex the way its users start it, against the motion core stand-in in stubs/.
# Its data (ApplicationData = $XDG_CONFIG_HOME: library, settings, debug.log; LocalApplicationData =
# $XDG_DATA_HOME) lives in a folder of this command's own (default .run/galtevex), its library.json
# seeded with a LicenseServerUrl on this machine.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/build.sh
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$PWD/.run/galtevex/config}"
export XDG_DATA_HOME="${XDG_DATA_HOME:-$PWD/.run/galtevex/data}"
lib="$XDG_CONFIG_HOME/TaldaLor/library"
mkdir -p "$lib" "$XDG_DATA_HOME"
[ -f "$lib/library.json" ] || echo '{ "schemaVersion": 1, "app": { "licenseServerUrl": "http://127.0.0.1:47720/" } }' > "$lib/library.json"
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec dotnet run --project Galtevex/Galtevex.csproj -- "$@"
