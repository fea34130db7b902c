#!/usr/bin/env bash
# Builds the library, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
mkdir -p stubs/bin && gcc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
shim=$PWD/stubs/bin/ptyshim.so
cd tests/bin/Debug/net48
MONO_IOMAP=all timeout 1200 xvfb-run -a env LD_PRELOAD="$shim" mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe Tests.dll
