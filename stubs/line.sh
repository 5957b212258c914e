#!/usr/bin/env bash
# Stand-in for the serial cable and port: joins two pseudo-terminals with socat, the PC's end
# (SF15_PORT) and the device's end (SF15_DEVICE_PORT), and runs the command it is given on them
# with LD_PRELOAD set to ptyioctl.so, which lets Mono's SerialPort open a pseudo-terminal.
# Usage: stubs/line.sh command [arguments...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
if [ ! -f "$here/bin/ptyioctl.so" ]; then
    gcc -shared -fPIC -o "$here/bin/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
fi
export SF15_PORT="$here/bin/ttyPC" SF15_DEVICE_PORT="$here/bin/ttyDevice"
rm -f "$SF15_PORT" "$SF15_DEVICE_PORT"
socat pty,raw,echo=0,link="$SF15_PORT" pty,raw,echo=0,link="$SF15_DEVICE_PORT" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null' EXIT
for i in $(seq 50); do
    [ -e "$SF15_PORT" ] && [ -e "$SF15_DEVICE_PORT" ] && break
    sleep 0.1
done
LD_PRELOAD="$here/bin/ptyioctl.so" "$@"
