#!/usr/bin/env bash
# Starts the Dashboard the way its users start it, against the rig stand-in in stubs/.
# Its settings and data live in a folder of this command's own ($XDG_CONFIG_HOME, default .run/config),
# seeded with a settings.json that points the LAN board search and the update servers at this machine.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/build.sh
export XDG_CONFIG_HOME="${XDG_CONFIG_HOME:-$PWD/.run/config}"
cfg="$XDG_CONFIG_HOME/TaldaLor/Dashboard"
mkdir -p "$cfg"
[ -f "$cfg/settings.json" ] || echo '{ "SettingsVersion": 1, "Language": "en", "MulticastIp": "127.0.0.1", "AppUpdateUrl": "http://127.0.0.1:8765/appchannel", "FirmwareUpdateUrl": "http://127.0.0.1:8765/firmware" }' > "$cfg/settings.json"
# The Galtevex it starts keeps its library here too: point its licence server at this machine.
glib="$XDG_CONFIG_HOME/TaldaLor/library"
mkdir -p "$glib"
[ -f "$glib/library.json" ] || echo '{ "schemaVersion": 1, "app": { "licenseServerUrl": "http://127.0.0.1:47720/" } }' > "$glib/library.json"
export LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
exec dotnet run --project Dashboard/Dashboard.csproj -- "$@"
