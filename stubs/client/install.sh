#!/usr/bin/env bash
# Builds the CyveLia client stand-ins (fdsw32.exe, Marquee.exe) and lays out the stand-in
# install with them: install.sh ROOT [--no-serial | --remove]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin"
mkdir -p "$out"
[ "$out/Client.exe" -nt "$here/Client.cs" ] || mcs -nologo -out:"$out/Client.exe" "$here/Client.cs"
[ "$out/Install.exe" -nt "$here/Install.cs" ] || mcs -nologo -out:"$out/Install.exe" "$here/Install.cs"
mono "$out/Install.exe" "$@"
