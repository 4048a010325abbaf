#!/usr/bin/env bash
# Stand-in for a serial instrument port (the COM port that Windows gives a serial instrument): runs a command
# with a serial port whose far end is played by whoever opens the peer path.
# socat makes a pseudo-terminal pair: /dev/$SERIAL_PORT_NAME (default ttyUSB0) on the library's side and
# $SERIAL_PEER for the instrument. In a private mount namespace, a tmpfs over /sys/class/tty holds
# <port>/device/tty, so that SerialPort.GetPortNames lists /dev/<port>. Needs root, socat and unshare.
# Usage: stubs/serial-port/with-serial-port.sh COMMAND [ARGUMENT…]
# The command sees SERIAL_PORT (/dev/<port>) and SERIAL_PEER (the instrument's end).
set -euo pipefail
port=${SERIAL_PORT_NAME:-ttyUSB0}
export SERIAL_PORT=/dev/$port
export SERIAL_PEER=${SERIAL_PEER:-/tmp/serial-peer-$port}

socat pty,raw,echo=0,link="$SERIAL_PORT" pty,raw,echo=0,link="$SERIAL_PEER" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null || true; wait $socat_pid 2>/dev/null || true; rm -f "$SERIAL_PORT" "$SERIAL_PEER"' EXIT
for _ in $(seq 100); do
  [ -e "$SERIAL_PORT" ] && [ -e "$SERIAL_PEER" ] && break
  sleep 0.1
done

unshare -m sh -c 'mount -t tmpfs serial-port /sys/class/tty && mkdir -p "/sys/class/tty/$1/device/tty" && shift && exec "$@"' sh "$port" "$@"
