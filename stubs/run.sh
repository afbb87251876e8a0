#!/usr/bin/env bash
# The start command: runs the installer under Mono on the stand-in Windows machine. The seed
# (stubs/windows: registry and IIS store) is copied once to $PELVODEX_MACHINE, by default .machine
# at the repo root, and used from there; it is never run in place.
set -e
here=$(cd "$(dirname "$0")" && pwd)
machine=${PELVODEX_MACHINE:-$here/../.machine}
exe=$here/../src/bin/Debug/net48/PelvoDex.exe
[ -f "$exe" ] || dotnet build "$here/../src" -v q >&2
[ -d "$machine" ] || cp -r "$here/windows" "$machine"
export windir=$(cd "$machine" && pwd) MONO_IOMAP=all
export MONO_REGISTRY_PATH=$windir/registry
exec mono "$exe" "$@"
