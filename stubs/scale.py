#!/usr/bin/env python3
# Plain stand-in for a Toledo or Filizola scale, a device these machines lack: it opens a
# pseudo-terminal, links it as ./PORT (e.g. COM3), and answers each ENQ (0x05) with STX (0x02),
# the next weight in grams as five digits, and ETX (0x03), going round the list. With no weights
# it never answers, like a scale that is switched off.
# Usage: python3 stubs/scale.py PORT [KG ...]
import os, sys, tty

port, weights = sys.argv[1], [round(float(kg) * 1000) for kg in sys.argv[2:]]
master, slave = os.openpty()
tty.setraw(slave)  # its own end stays open, so the program can connect and disconnect
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)
sent = 0
while True:
    for byte in os.read(master, 64):
        if byte == 5 and weights:
            os.write(master, b"\x02%05d\x03" % weights[sent % len(weights)])
            sent += 1
