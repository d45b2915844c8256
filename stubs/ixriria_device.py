#!/usr/bin/env python3
"""Stand-in for an IxriRia controller plugged in through its CH340 USB-serial adapter.

python3 stubs/ixriria_device.py LOG [PORT] [--no-driver], run in the folder the program runs in.
It adds its line to ./pnp-devices.txt (the device list that stubs/System.Management reads) and links
./PORT to a pseudo-terminal. Like the controller, it writes its boot log, the bytes of the file LOG,
each time it is reset: the program releases RTS, and stubs/modem-lines.so turns that into a flush
that the terminal's master end reads as a packet. With --no-driver the CH340 has no driver, so it
gets no port. On SIGTERM or SIGINT it unplugs: its line and the link are removed."""
import fcntl, os, signal, struct, sys, tty

TIOCPKT = 0x5420
TIOCPKT_FLUSHWRITE = 2
no_driver = "--no-driver" in sys.argv
args = [a for a in sys.argv[1:] if a != "--no-driver"]
log = open(args[0], "rb").read()
port = args[1] if len(args) > 1 else "COM3"
line = "USB\\VID_1A86&PID_7523\\5&%X&0&1\t" % os.getpid() + \
    ("USB2.0-Serial\t28" if no_driver else "USB-SERIAL CH340 (%s)\t0" % port)


def plug(present):
    lines = open("pnp-devices.txt").read().splitlines() if os.path.exists("pnp-devices.txt") else []
    lines = [l for l in lines if l and l != line] + ([line] if present else [])
    # Written aside and renamed, so the program never reads half a table.
    with open("pnp-devices.txt.%d" % os.getpid(), "w") as table:
        table.write("".join(l + "\n" for l in lines))
    os.replace("pnp-devices.txt.%d" % os.getpid(), "pnp-devices.txt")


def unplug(*_):
    plug(False)
    if not no_driver:
        os.remove(port)
    sys.exit(0)


if not no_driver:
    master, slave = os.openpty()
    tty.setraw(slave)
    fcntl.ioctl(master, TIOCPKT, struct.pack("i", 1))
    os.symlink(os.ttyname(slave), port)
plug(True)
signal.signal(signal.SIGTERM, unplug)
signal.signal(signal.SIGINT, unplug)
while True:
    if no_driver:
        signal.pause()
    elif os.read(master, 4096)[0] & TIOCPKT_FLUSHWRITE:
        os.write(master, log)
