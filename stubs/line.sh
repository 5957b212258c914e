#!/usr/bin/env bash
# Stand-in for the serial cable and port: joins two pseudo-terminals with socat, the PC's end
# (SF15_PORT) and the device's end (SF15_DEVICE_PORT), starts the device stand-in (Device/) on the
# device's end, and runs the command it is given with LD_PRELOAD set to ptyioctl.so, which lets
# Mono's SerialPort open a pseudo-terminal. The device reads its sensors from stubs/bin/sensors.txt
# (SF15_SENSORS in the command's environment), copied at the start from the file that SF15_SENSORS
# names, or from stubs/sensors.txt.
# Usage: stubs/line.sh command [arguments...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
if [ ! -f "$here/bin/ptyioctl.so" ]; then
    gcc -shared -fPIC -o "$here/bin/ptyioctl.so" "$here/ptyioctl.c" -ldl || exit 1
fi
dotnet build "$here/Device" -nologo -v q -o "$here/bin/Device" >/dev/null || exit 1
cp "${SF15_SENSORS:-$here/sensors.txt}" "$here/bin/sensors.txt" || exit 1
export SF15_PORT="$here/bin/ttyPC" SF15_DEVICE_PORT="$here/bin/ttyDevice" SF15_SENSORS="$here/bin/sensors.txt"
export LD_PRELOAD="$here/bin/ptyioctl.so"
rm -f "$SF15_PORT" "$SF15_DEVICE_PORT" "$here/bin/device.log"
socat pty,raw,echo=0,link="$SF15_PORT" pty,raw,echo=0,link="$SF15_DEVICE_PORT" &
socat_pid=$!
for i in $(seq 50); do
    [ -e "$SF15_DEVICE_PORT" ] && break
    sleep 0.1
done
mono "$here/bin/Device/Device.exe" "$SF15_DEVICE_PORT" "$SF15_SENSORS" > "$here/bin/device.log" 2>&1 &
device_pid=$!
trap 'kill $socat_pid $device_pid 2>/dev/null' EXIT
for i in $(seq 100); do
    grep -q ready "$here/bin/device.log" && break
    sleep 0.1
done
"$@"
