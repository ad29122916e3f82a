#!/usr/bin/env bash
# Stand-in tooling, not part of the program: builds the ioctl preload library (bin/ptyioctl.so)
# and the device stand-in (bin/standin/DeviceStandIn.exe) when their sources are newer.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
[ "$here/bin/ptyioctl.so" -nt "$here/ptyioctl.c" ] || cc -shared -fPIC -o "$here/bin/ptyioctl.so" "$here/ptyioctl.c" -ldl
[ "$here/bin/standin/DeviceStandIn.exe" -nt "$here/DeviceStandIn/Program.cs" ] ||
  dotnet build -v:q -nologo "$here/DeviceStandIn" -o "$here/bin/standin" >/dev/null
