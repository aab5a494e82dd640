#!/usr/bin/env bash
# Stand-in for the IR receiver device, which cannot be had here: a pty pair made with socat.
# One end is linked at /dev/ttyUSB0, where the program lists and opens it as a serial port; the
# other end is linked at $IR_DEVICE (default /tmp/ir-device). Each line written there reaches the
# program as the device would send it: one line per button press, 64 comma-separated timings.
exec socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link="${IR_DEVICE:-/tmp/ir-device}"
