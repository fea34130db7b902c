#!/usr/bin/env bash
# Starts the example against the supply stand-in: ./start.sh tcp|serial|sim [factory | power | eula FILE]
set -euo pipefail
[ "${2:-}" != eula ] || set -- "$1" eula "$(realpath -m -- "${3:-}")"
cd "$(dirname "$0")"
dotnet build example/Example.csproj -nologo -v q >/dev/null
dotnet build stubs/SupplySim/SupplySim.csproj -nologo -v q >/dev/null
mkdir -p stubs/bin && gcc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
run=(mono "$PWD/example/bin/Debug/net48/Example.exe")
sim="$PWD/stubs/SupplySim/bin/Debug/net48/SupplySim.exe"
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
export MONO_IOMAP=all
work=$(mktemp -d); cd "$work"
trap 'kill $(jobs -p) 2>/dev/null || true; rm -rf "$work"' EXIT
mode=$1; shift
case "$mode" in
  tcp)
    mono "$sim" tcp 5025 & sleep 1
    "${run[@]}" tcp 127.0.0.1 5025 "$@" ;;
  serial)
    socat pty,raw,echo=0,link=com7 pty,raw,echo=0,link=sim-tty & sleep 1
    mono "$sim" serial sim-tty & sleep 1
    LD_PRELOAD="$OLDPWD/stubs/bin/ptyshim.so" "${run[@]}" serial com7 9600 "$@" ;;
  sim)
    "${run[@]}" sim "$@" ;;
esac
