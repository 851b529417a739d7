#!/usr/bin/env python3
"""Stand-in for the device at the end of the cable: one module, starter or custom device.

It opens a pseudo terminal, links it as ./COMn and answers the requests the project's code
sends, as the protocol tables in the project's design notes give them. It prints "ready" when
the link is in place and a line for each thing done, so a test can read what reached it.
Behind the web link (uart) cable, opening the port resets a module or starter, which then sends
one 0x00; behind the USB cable nothing is sent on open.
"""
import argparse, os, pty, random, select, sys, time, tty

ACK = 0x55


def crc16(data):
    crc = 0
    for byte in data:
        crc ^= byte << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc


def checksum(data):
    return -sum(data) & 0xFF


class Device:
    def __init__(self, args):
        self.args = args
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        self.link = args.port
        if os.path.lexists(self.link):
            os.remove(self.link)
        os.symlink(os.ttyname(slave), self.link)
        os.close(slave)
        size = 256 if args.kind != 'module' else args.eeprom_pages * 16
        self.eeprom = bytearray(size)
        initial = bytes.fromhex(args.eeprom)
        self.eeprom[:len(initial)] = initial
        if args.kind == 'starter':
            self.eeprom[0xD0] = self.eeprom[0xD0] or 0x01
        self.opened = False
        self.last_power_on = 0.0
        self.reset()

    def reset(self):
        self.unlocked = False
        self.framed = False
        self.flash = bytearray()
        self.block = 0
        self.starter_blocks = False
        self.session = None

    def say(self, text):
        print(text, flush=True)

    def write(self, data):
        os.write(self.master, bytes(data))

    def read(self, count, timeout=2.0):
        data = bytearray()
        end = time.monotonic() + timeout
        while len(data) < count:
            left = max(0, end - time.monotonic())
            if not select.select([self.master], [], [], left)[0]:
                break
            try:
                data += os.read(self.master, count - len(data))
            except OSError:
                break
        return data

    def run(self):
        poller = select.poll()
        poller.register(self.master, select.POLLIN | select.POLLHUP)
        self.say('ready %s' % self.link)
        while True:
            events = dict(poller.poll(5)).get(self.master, 0)
            if not events & select.POLLHUP and not self.opened:
                self.opened = True
                self.reset()
                self.power_on()
            first = self.read(1, 0) if events & select.POLLIN else b''
            if first:
                self.last_power_on = 0.0
                self.request(first[0])
            elif events & select.POLLHUP:
                if self.opened:
                    self.opened = False
                    self.finish_starter_image()
                time.sleep(0.005)

    def power_on(self):
        # The web link cable resets the device when the port opens; one 0x00 follows. A reopen
        # right after one that has had no request yet is the same reset.
        if self.args.cable != 'uart' or self.args.kind == 'custom':
            return
        if time.monotonic() - self.last_power_on > 1.0:
            self.write([0x00])
        self.last_power_on = time.monotonic()

    def request(self, first):
        if self.args.kind == 'custom':
            self.custom(first)
        elif self.args.kind == 'starter':
            self.starter(first)
        elif self.framed:
            rest = self.read(3, 0.1)
            if len(rest) == 3 and rest[2] == 0xFF:
                self.frame(first, rest)
            else:
                self.module(first, rest, raw=True)
        else:
            self.module(first, b'')

    # Modules, unframed: one command byte then its data.
    def module(self, cmd, extra, raw=False):
        pending = bytearray(extra)

        def take(count):
            while len(pending) < count:
                more = self.read(count - len(pending))
                if not more:
                    break
                pending.extend(more)
            data = bytes(pending[:count])
            del pending[:count]
            return data

        if raw and cmd in (0x04, 0x07, 0x08):
            self.write([ACK])
        elif cmd == 0x01 and not self.unlocked:
            self.write([0x02, self.args.version])
        elif cmd == 0x01:
            self.ctr(take(16))
            self.write([ACK])
        elif cmd == 0x00:
            page = take(1)[0]
            self.write(self.eeprom[page * 16:page * 16 + 16] + bytes([ACK]))
        elif cmd == 0x06:
            data = take(17)
            self.write_eeprom(data[0] * 16, data[1:])
            self.write([ACK])
        elif cmd == 0x24:
            self.write(self.unlock(take(16)))
        elif cmd == 0x02 and self.unlocked:
            self.write([self.page(take(self.args.page)) % 256, ACK])
        elif cmd == 0x03 and self.unlocked:
            self.write([0x66, ACK] if self.mac(take(16)) else [0x00, ACK])
        elif cmd in (0x04, 0x07, 0x08, 0x27):
            if cmd == 0x27:
                self.say('speed %d' % (take(1)[0] * 9600))
            self.write([ACK])
        elif cmd == 0x0B:
            self.write([ACK, 0x00])
            self.say('reset')
            self.reset()
        elif cmd == 0x05:
            self.say('quit bootloader')
            self.reset()
        elif cmd == 0x25:
            self.write([ACK])
            self.framed = True
            self.say('framed')
        elif cmd == 0x23:
            self.write([self.args.chain, ACK])
        elif cmd == 0x29:
            self.write([0x02, self.args.version])
        else:
            self.say('unknown %02X' % cmd)

    # Modules, framed: dst, dlcH, dlcL, 0xFF, cmd, payload, crcH, crcL. The CTR and the EEPROM
    # write take their framed commands 0x28 and 0x26.
    def frame(self, dst, head):
        dlc = head[0] << 8 | head[1]
        body = self.read(dlc + 1)
        if len(body) < dlc + 1:
            self.say('short frame')
            return
        cmd, payload, crc = body[0], body[1:dlc - 1], body[dlc - 1] << 8 | body[dlc]
        if crc16(bytes([dst]) + bytes(head) + bytes(body[:dlc - 1])) != crc:
            self.say('bad crc')
            return
        reply = None
        if cmd == 0x25:
            reply = [ACK]
        elif cmd == 0x23:
            reply = [self.args.chain, ACK]
        elif cmd == 0x29:
            reply = [0x02, self.args.version]
        elif cmd == 0x24:
            reply = self.unlock(payload)
        elif cmd == 0x28 and self.unlocked:
            self.ctr(payload)
            reply = [ACK]
        elif cmd == 0x22 and self.unlocked:
            block = self.page(payload)
            reply = [block >> 8 & 0xFF, block & 0xFF, 0x00, ACK]
        elif cmd == 0x03 and self.unlocked:
            reply = [0x66, ACK] if self.mac(payload) else [0x00, ACK]
        elif cmd == 0x20:
            page, length = payload[0] << 8 | payload[1], payload[2] << 8 | payload[3]
            reply = list(self.eeprom[page * 16:page * 16 + length]) + [ACK]
        elif cmd == 0x26:
            self.write_eeprom(payload[0] * 16, payload[1:])
            reply = [ACK]
        elif cmd in (0x04, 0x07, 0x08, 0x27):
            reply = [ACK]
        elif cmd == 0x0B:
            self.write(self.framed_reply(cmd, [ACK, 0x00]))
            self.say('reset')
            self.reset()
        elif cmd == 0x05:
            self.say('quit bootloader')
            self.reset()
        else:
            self.say('unknown framed %02X' % cmd)
        if reply is not None:
            self.write(self.framed_reply(cmd, reply))

    def framed_reply(self, cmd, payload):
        dlc = len(payload) + 2
        frame = bytes([0x00, dlc >> 8, dlc & 0xFF, 0xFF, cmd]) + bytes(payload)
        crc = crc16(frame)
        return frame + bytes([crc >> 8, crc & 0xFF])

    def unlock(self, code):
        if bytes(code) != bytes.fromhex(self.args.unlock):
            self.say('unlock refused')
            return [0x01] + [0x00] * 9 + [ACK]
        self.unlocked = True
        self.say('unlocked')
        pages = len(self.eeprom) // 16
        flash_pages = self.args.app_size * 1024 // self.args.page
        return [0x00, 0x00, 16, pages >> 8, pages & 0xFF, self.args.page >> 8, self.args.page & 0xFF,
                flash_pages >> 8, flash_pages & 0xFF, 6, ACK]

    def ctr(self, data):
        self.flash = bytearray()
        self.block = 0
        self.say('ctr %s' % bytes(data).hex().upper())

    def page(self, data):
        self.flash += data
        self.say('page %d %s' % (self.block, bytes(data).hex().upper()))
        self.block += 1
        return self.block - 1

    def mac(self, data):
        if self.args.mac and bytes(data) != bytes.fromhex(self.args.mac):
            self.say('mac refused')
            return False
        self.say('flash complete %d' % len(self.flash))
        return True

    def write_eeprom(self, address, data):
        self.eeprom[address:address + len(data)] = data
        self.say('eeprom %02X %s' % (address, bytes(data).hex().upper()))

    # Starters: one-byte addresses; 0x0D then blocks of a fixed size, each answered 0x11.
    def starter(self, cmd):
        if self.starter_blocks:
            rest = self.read(self.args.block - 1, 0.2)
            if rest:
                self.starter_block(bytes([cmd]) + rest)
                return
            self.finish_starter_image()
        if cmd == 0x01:
            self.write([0x02, self.args.version])
        elif cmd == 0x00:
            address = self.read(1)[0]
            self.write([self.eeprom[address], ACK])
        elif cmd == 0x06:
            data = self.read(2)
            self.write_eeprom(data[0], data[1:])
            self.write([ACK])
        elif cmd == 0x0D:
            self.flash = bytearray()
            self.block = 0
            self.starter_blocks = True
            self.starter_block(self.read(self.args.block))
        elif cmd in (0x04, 0x07, 0x08):
            self.write([ACK])
        elif cmd == 0x0B:
            self.write([ACK, self.eeprom[0xD0]])
            self.say('reset')
        elif cmd == 0x05:
            self.say('quit bootloader')
        else:
            self.say('unknown %02X' % cmd)

    def starter_block(self, data):
        self.page(data)
        self.write([0x11])

    def finish_starter_image(self):
        if self.starter_blocks:
            self.starter_blocks = False
            self.say('flash complete %d' % len(self.flash))

    # Custom device: [F0 x8] 09 len id ... checksum; replies carry the status at [3].
    def custom(self, first):
        if first == 0xF0:
            return
        if first != 0x09:
            self.say('unknown %02X' % first)
            return
        length = self.read(1)
        if not length:
            return
        packet = bytes([0x09]) + bytes(length) + bytes(self.read(length[0] - 1))
        request = packet[2]
        sid = bytes(self.session or b'\x00\x00')
        status = 0x00
        if checksum(packet[:-1]) != packet[-1]:
            status = 0x0C
        elif request != 0x81 and packet[3:5] != sid:
            status = 0x0D
        elif request in (0x82, 0x83) and packet[5] >= self.args.custom_size:
            status = 0x0E
        if request == 0x81:
            if status == 0x00:
                while sid in (b'\x00\x00', b'\xff\xff'):
                    sid = bytes(random.randrange(256) for _ in range(2))
                self.session = sid
                self.say('session opened %s' % sid.hex().upper())
            model = bytes.fromhex(self.args.model)
            self.write(bytes([0x09, 18, 0x01, status]) + sid + model + bytes([0x01, self.args.version]))
        elif request in (0x82, 0x83):
            address = packet[5]
            if request == 0x83 and status == 0x00:
                self.write_eeprom(address, packet[6:7])
            value = self.eeprom[address] if status == 0x00 else 0x00
            self.write(bytes([0x09, 8, request & 0x7F, status]) + sid + bytes([address, value]))
        elif request == 0x8E:
            if status == 0x00:
                self.session = None
                self.say('session closed')
            self.write(bytes([0x09, 6, 0x0E, status]) + sid)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--kind', choices=['module', 'starter', 'custom'], default='module')
    parser.add_argument('--cable', choices=['usb', 'uart'], default='usb')
    parser.add_argument('--port', default='COM7', help='name of the link made in this folder')
    parser.add_argument('--version', type=int, default=3, help='bootloader version')
    parser.add_argument('--unlock', default='00112233445566778899AABBCCDDEEFF', help='16-byte unlock code, hex')
    parser.add_argument('--mac', default='', help='the only MAC accepted, hex (default: any)')
    parser.add_argument('--chain', type=int, default=1, help='modules on the chain')
    parser.add_argument('--page', type=int, default=128, help='flash page size of a module')
    parser.add_argument('--app-size', type=int, default=28, help='flash size of a module in KiB')
    parser.add_argument('--eeprom-pages', type=int, default=32, help='EEPROM pages of a module')
    parser.add_argument('--block', type=int, default=64, help='block size of a starter')
    parser.add_argument('--custom-size', type=int, default=64, help='EEPROM bytes of the custom device')
    parser.add_argument('--model', default='00000000000000000001', help='custom device model number, 10 bytes hex')
    parser.add_argument('--eeprom', default='', help='EEPROM contents it starts with, hex')
    try:
        Device(parser.parse_args()).run()
    except KeyboardInterrupt:
        pass


if __name__ == '__main__':
    main()
