#!/bin/sh
# Stand-in for a serial cable (a device): a socat pty pair whose ends are linked at $1 (the program's
# end, default /tmp/scada-ttyA) and $2 (the slave's end, default /tmp/scada-ttyB). It also builds the
# LD_PRELOAD shim (ptyshim.c) that Mono's SerialPort needs to open a pty, at $3 (default
# /tmp/scada-ptyshim.so): start the program's side with LD_PRELOAD set to it.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "${3:-/tmp/scada-ptyshim.so}" "$here/ptyshim.c" -ldl
echo ready
exec socat pty,raw,echo=0,link="${1:-/tmp/scada-ttyA}" pty,raw,echo=0,link="${2:-/tmp/scada-ttyB}"
