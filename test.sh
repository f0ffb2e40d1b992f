#!/bin/bash
# Builds the web setup, its stand-ins and its tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/libuser32.so stubs/user32.c
gcc -shared -fPIC -O2 -o stubs/bin/libwintrust.so stubs/wintrust.c
gcc -shared -fPIC -O2 -o stubs/bin/libole32.so stubs/ole32.c
dotnet build tests -nologo -v quiet
export LD_LIBRARY_PATH="$PWD/stubs/bin" PATH="$PWD/stubs:$PATH"
# The tests make their releases, caches and installations in here.
trap 'rm -rf "${TMPDIR:-/tmp}/websetup-tests"' EXIT
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe)
xvfb-run -a mono "$runner" tests/bin/Debug/net48/WebSetup.Tests.dll -parallel none -noshadow "$@"
