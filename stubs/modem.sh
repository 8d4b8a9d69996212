#!/bin/sh
# Stand-in for the USB modem (a device, not rebuilt): socat links a pseudo-terminal at
# /dev/ttyUSB0 and answers like a modem with echo on, each command line sent back, then OK.
exec socat PTY,link=/dev/ttyUSB0,raw,echo=0 SYSTEM:'while read -r line; do echo "$line"; echo OK; done'
