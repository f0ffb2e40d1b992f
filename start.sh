#!/bin/bash
# Starts the web setup against the stand-ins: builds it, publishes the sample release
# (FORMAT=zip or lzma), serves it with nginx on 127.0.0.1:8471 and runs WebSetup.exe on its
# manifest, under Xvfb when there is no display. Arguments go to the web setup. The installer
# stand-in installs into $STUB_INSTALL_DIR (default /tmp/websetup-installed).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/libuser32.so stubs/user32.c
gcc -shared -fPIC -O2 -o stubs/bin/libwintrust.so stubs/wintrust.c
gcc -shared -fPIC -O2 -o stubs/bin/libole32.so stubs/ole32.c
dotnet build src -nologo -v quiet
dotnet build stubs/release -nologo -v quiet
work=$(mktemp -d)
mono stubs/release/bin/Debug/net48/Publisher.exe stubs/release/sample/release.json "$work/www" --format "${FORMAT:-zip}"
cp stubs/release/nginx.conf "$work/"
nginx -p "$work" -c "$work/nginx.conf" -e stderr
trap 'nginx -p "$work" -c "$work/nginx.conf" -e stderr -s stop' EXIT
export LD_LIBRARY_PATH="$PWD/stubs/bin" PATH="$PWD/stubs:$PATH"
export STUB_INSTALL_DIR="${STUB_INSTALL_DIR:-/tmp/websetup-installed}"
run=(mono src/bin/Debug/net48/WebSetup.exe --manifest http://127.0.0.1:8471/latest.json "$@")
if [ -z "${DISPLAY:-}" ]; then run=(xvfb-run -a "${run[@]}"); fi
"${run[@]}"
