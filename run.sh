#!/usr/bin/env bash
# Installs what is missing, builds IR Receiver and the stand-ins in stubs/, then
#   ./run.sh test    runs the tests on their own Xvfb, window manager, device stand-in and HOME;
#   ./run.sh start   starts the program through the stand-ins on the user's DISPLAY.
set -euo pipefail
cd "$(dirname "$0")"

for tool in mono mcs Xvfb socat openbox gcc; do
    if ! command -v "$tool" >/dev/null; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends \
            mono-complete xvfb socat openbox gcc libc6-dev
        break
    fi
done

dotnet build src/IRReceiver.csproj -o out
gcc -shared -fPIC -O2 -o out/libptyioctl.so stubs/ptyioctl.c -ldl
gcc -shared -fPIC -O2 -o out/libuser32.so stubs/user32.c
mcs -nologo -out:out/Launcher.exe -r:System.dll stubs/Launcher.cs

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
stubs/device.sh & pids+=($!)
until [ -e /dev/ttyUSB0 ]; do kill -0 $!; sleep 0.1; done
export LD_PRELOAD=$PWD/out/libptyioctl.so LD_LIBRARY_PATH=$PWD/out

case "${1:-}" in
test)
    dotnet build tests/IRReceiver.Tests.csproj
    export DISPLAY=:57 HOME=$(mktemp -d)
    Xvfb "$DISPLAY" -screen 0 800x600x24 & pids+=($!)
    sleep 1
    openbox >/dev/null 2>&1 & pids+=($!)
    IR_KEYLOG=$HOME/keys dotnet test --no-build tests/IRReceiver.Tests.csproj
    ;;
start)
    mono out/Launcher.exe
    ;;
*)
    echo "usage: ./run.sh test|start" >&2
    exit 2
    ;;
esac
