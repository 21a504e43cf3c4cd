#!/usr/bin/env bash
# Starts the installer here: builds it for net48, publishes the service for win-x64 into
# WorkerServiceJALBEVIO beside it, puts the stand-in Installers tree beside it (once, so that a file
# removed there stays removed) and runs it under Mono with the Windows host stand-ins of stubs/bin
# first on PATH, under Xvfb when there is no display. Its arguments (/install, /uninstall) go on.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
out="$here/src/bin/Debug/net48"
dotnet build "$here/src/WorkerServiceJALBEVIOInstaller.csproj" -nologo -v q
dotnet publish "$here/../001_WorkerJalbevioService/src/WorkerJalbevioService/WorkerJalbevioService.csproj" \
    -nologo -v q -r win-x64 --self-contained false -o "$out/WorkerServiceJALBEVIO"
if [ ! -d "$out/Installers" ]; then
    cp -r "$here/stubs/Installers" "$out/Installers"
fi
cd "$out"
export MONO_IOMAP=all PATH="$here/stubs/bin:$PATH"
if [ -z "$DISPLAY" ]; then
    exec xvfb-run -a mono WorkerServiceJALBEVIOInstaller.exe "$@"
fi
exec mono WorkerServiceJALBEVIOInstaller.exe "$@"
