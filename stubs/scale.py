#!/usr/bin/env python3
"""Stands in for a Mettler Toledo Tiger E scale on RS-232 (4800 baud, 8E1), the scale the
MettlerToledoTigerE driver talks to.

A pseudo-terminal linked as COM<n> in the current folder (the server's working folder: .NET on
Linux opens the port name COM<n> as a path). Each get-weight frame 00 00 03 is answered with 18
ASCII digits: weight | price | amount, 6 digits each, least significant digit first; the amount is
weight (g) x price (per kg) / 1000. A set-price frame 00 00 02 + 6 digits (least significant
first) before it replaces the price. Like the scale, it hears nothing sent at a speed other than
4800 baud. After each session (the port closed) the link points to a fresh pty, because a Linux
pty refuses even parity once it has been opened.

    python3 stubs/scale.py PORT WEIGHT PRICE [--silent]
e.g. python3 stubs/scale.py 7 1234 2500 makes ./COM7; --silent never answers.
"""
import argparse, os, pty, select, termios, time, tty

parser = argparse.ArgumentParser()
parser.add_argument("port", type=int)
parser.add_argument("weight", type=int)
parser.add_argument("price", type=int)
parser.add_argument("--silent", action="store_true")
args = parser.parse_args()
link = f"COM{args.port}"
price = args.price


def digits(value):
    return f"{value:06d}"[::-1].encode()


def new_pty(old=None):
    master, slave = pty.openpty()
    tty.setraw(slave)
    name = os.ttyname(slave)
    os.close(slave)  # SerialPort locks the tty (TIOCEXCL) until the last close
    os.symlink(name, link + ".new")
    os.replace(link + ".new", link)
    if old is not None:
        os.close(old)
    return master


def answer(frames):
    """Replies to the complete frames in the buffer; returns what is left and the reply."""
    global price
    reply = b""
    while True:
        end = frames.find(b"\x00\x00\x03")
        if end < 0:
            return frames, reply
        frame, frames = frames[:end], frames[end + 3:]
        start = frame.rfind(b"\x00\x00\x02")
        if start >= 0 and frame[start + 3:start + 9].isdigit():
            price = int(frame[start + 3:start + 9][::-1])
        amount = (args.weight * price + 500) // 1000
        reply += digits(args.weight) + digits(price) + digits(amount)
        print(f"weight {args.weight} price {price} amount {amount}", flush=True)


master = new_pty()
print(f"ready: {link} -> {os.readlink(link)}", flush=True)
opened, buffer = False, b""
while True:
    readable, _, _ = select.select([master], [], [], 0.05)
    if not readable:
        opened = True  # a client holds the port: no hang-up
        continue
    try:
        data = os.read(master, 1024)
    except OSError:  # EIO: nobody has the port open
        if opened:
            master, opened, buffer = new_pty(master), False, b""
        else:
            time.sleep(0.05)
        continue
    opened = True
    if args.silent:
        continue
    speed = termios.tcgetattr(master)[4]
    if speed != termios.B4800:
        print(f"{len(data)} bytes at another speed than 4800 baud: not heard", flush=True)
        continue
    buffer, reply = answer(buffer + data)
    if reply:
        os.write(master, reply)
