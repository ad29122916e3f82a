#!/usr/bin/env bash
# Stand-in for the device, not part of the program. Builds the stand-in (build.sh), links two
# pseudo-terminals with socat and serves FOLDER as the device on PORT, then returns
# and leaves both running (stop them with: kill $(cat /tmp/wavebackup-device.pids)).
# The program must run with LD_PRELOAD=<this folder>/bin/ptyioctl.so to open the port.
# Usage: start-device.sh FOLDER [--extended] [--ack-push] [--no-version]     (PORT defaults to /dev/ttyUSB9)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
folder=$(cd "${1:?usage: start-device.sh FOLDER [--extended] [--ack-push] [--no-version]}" && pwd)
shift
port=${PORT:-/dev/ttyUSB9}
pids=${PIDS:-/tmp/wavebackup-device.pids}
"$here/build.sh"
[ -f "$pids" ] && kill $(cat "$pids") 2>/dev/null || true
end="/tmp/wavebackup-$(basename "$port")"
socat "pty,link=$port,raw,echo=0" "pty,link=$end,raw,echo=0" &
echo $! > "$pids"
for i in $(seq 50); do [ -e "$port" ] && [ -e "$end" ] && break; sleep 0.1; done
mono "$here/bin/standin/DeviceStandIn.exe" "$end" "$folder" "$@" > "${LOG:-/tmp/wavebackup-device.log}" 2>&1 &
echo $! >> "$pids"
echo "device stand-in on $port serving $folder"
