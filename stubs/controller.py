#!/usr/bin/env python3
"""Stand-in for the controller, a device these machines don't have: it plays one controller on a
pseudo-terminal so that the program's own update code runs against it over COMn= or MODEM=.

Usage: controller.py LINK PASSWORD NET NODE PRODUCT_VERSION MINOR_VERSION CONFIGURATION FLASH_OUT
  LINK            path where the terminal side is linked, e.g. /tmp/controller-tty
  PRODUCT_VERSION status byte 23: panel type (high nibble) and major version, e.g. 0x12
  MINOR_VERSION   status byte 24, e.g. 0x34
  CONFIGURATION   status byte 25, one character, e.g. A
  FLASH_OUT       where the received flash is written on the soft reset
"""
import os
import select
import signal
import sys
import tty

ACK, NAK, PASSWORD, POLL_STATUS, COMMAND, PUT_FLASH, STATUS = 0x0C, 0x0D, 0x01, 0x02, 0x05, 0x07, 0x09
LOCKOUT, SOFT_RESET = 32, 0x08


def crc(data):
    """The CRC of NetData.CalculateCRC, over node, command and body."""
    running = 0
    for byte in data:
        temp = (byte ^ (running & 0xFF)) & 0xFFFF
        temp ^= 0xFF & (temp << 4)
        running = ((running >> 8) ^ (temp << 8) ^ (temp << 3) ^ (temp >> 4)) & 0xFFFF
    return running


def frame(net_node, command, body=b''):
    inner = bytes([net_node, command]) + body
    length = len(inner) + 2
    check = crc(inner)
    return bytes([0x5A, 0xA5, length >> 8, length & 0xFF]) + inner + bytes([check >> 8, check & 0xFF])


def expand(data):
    """Undoes NetData.Compress: a count n > 0 is followed by one byte repeated n times, a count
    -n by n literal bytes."""
    out, i = bytearray(), 0
    while i < len(data):
        count = data[i] - 256 if data[i] > 127 else data[i]
        if count > 0:
            out += bytes([data[i + 1]]) * count
            i += 2
        else:
            out += data[i + 1:i + 1 - count]
            i += 1 - count
    return bytes(out)


def main(link, password, net, node, product_version, minor_version, configuration, flash_out):
    address = (int(net, 0) << 4) | int(node, 0)
    status = bytes(17) + bytes([int(product_version, 0), int(minor_version, 0), ord(configuration)])
    login = password.encode()[::-1][:8].ljust(8, b'\0')
    master, terminal = os.openpty()
    tty.setraw(terminal)
    os.symlink(os.ttyname(terminal), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    flash, pending = bytearray(), bytearray()
    try:
        while True:
            select.select([master], [], [])
            pending += os.read(master, 65536)
            while True:
                start = pending.find(b'\x5a\xa5')
                if start < 0 or len(pending) < start + 4:
                    break
                del pending[:start]
                total = 4 + (pending[2] << 8 | pending[3])
                if len(pending) < total:
                    break
                packet, pending = bytes(pending[:total]), pending[total:]
                if total < 8 or packet[4] != address or crc(packet[4:-2]) != (packet[-2] << 8 | packet[-1]):
                    print('ignored', packet[:6].hex(), flush=True)
                    continue
                command, body, answer = packet[5], packet[6:-2], None
                if command == PASSWORD:
                    answer = ACK if body == login else NAK
                elif command == POLL_STATUS:
                    os.write(master, frame(address, STATUS, status))
                elif command == COMMAND and body[1] == LOCKOUT:
                    answer = ACK
                elif command & 0x7F == PUT_FLASH:
                    block, size = body[1] << 8 | body[2], body[3] << 8 | body[4]
                    data = expand(body[5:]) if command & 0x80 else body[5:]
                    end = block * size + len(data)
                    flash += b'\xff' * max(0, end - len(flash))
                    flash[block * size:end] = data
                    answer = ACK
                elif command == COMMAND and body[1] == SOFT_RESET:
                    with open(flash_out, 'wb') as out:
                        out.write(flash)
                print('command', hex(command), 'answer', answer and hex(answer), flush=True)
                if answer is not None:
                    os.write(master, frame(address, answer))
    finally:
        os.unlink(link)


if __name__ == '__main__':
    if len(sys.argv) != 9:
        sys.exit(__doc__)
    main(*sys.argv[1:])
