#!/usr/bin/env bash
# Starts the launcher against the stand-in release server on this machine. The release lives in
# stubs/release: the stand-in game is put there, and release.json is written when missing.
# The server runs until Ctrl-C, so a launcher that updates itself still reaches it.
# Usage: bash stubs/start.sh [launcher arguments]; PORT picks the server's port (8642).
set -eu
cd "$(dirname "$0")/.."
dotnet build -v q -nologo
release=stubs/release launcher=src/bin/Debug/net48 port=${PORT:-8642}
mkdir -p $release/ashen-spire-windows
cp stubs/Game/bin/Debug/net48/ashen-spire.exe* $release/ashen-spire-windows/
[ -f $release/release.json ] || printf '%s\n' '{"tag_name": "v1.0.0", "name": "The Sunforged Spire", "body": "Gather your party and face the guardians of the spire.\n\n## Patch notes\n- The stand-in game now logs its start."}' > $release/release.json
echo "http://127.0.0.1:$port/repos/ashen-spire/ashen-spire/releases/latest" > $launcher/releases.url
mono stubs/ReleaseServer/bin/Debug/net48/ReleaseServer.exe $release $port & server=$!
trap 'kill $server' EXIT
sleep 1
mono $launcher/ashen-spire-launcher.exe "$@"
wait $server
