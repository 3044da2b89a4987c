#!/usr/bin/env python3
"""Stand-ins for the serial devices: SpiroPro and FlowScreen.

No device is attached to these machines. This program opens a pseudo-terminal, links it where the
serial port list finds it (for example /dev/ttyUSB9, which needs root), and answers as the device.
Mono opens the terminal as a serial port only with stubs/serial/ptyshim.so preloaded.

SpiroPro: the host opens a session with ENQ (0x05) and sends frames
    'A' | len hi | len lo | command | payload | sum | CR LF          len = whole frame
which the device acknowledges (0x06) and answers with 'B' frames of the same layout; it keeps its
patients and measurements, and a clock that the host can read and set.
FlowScreen: framed XML both ways, SOF 0x01 | 5-digit length | XML | EOF 0x04, answering system
info, the patient list, the tests of a patient and end of transfer.

What each holds is written to the --state file (JSON) after every change.

    serial_devices.py --device spiropro|flowscreen --link /dev/ttyUSB9 [--state FILE]
"""
import argparse
import datetime
import json
import os
import pty
import re
import select
import sys
import time
import tty

PATIENTS = [  # the fixed stored patients: id, first, last, gender (0 male), birth, height cm, weight kg
    ("SP001", "Anna", "Smith", 1, datetime.date(1970, 3, 2), 165, 60),
    ("SP002", "John", "Brown", 0, datetime.date(1955, 7, 14), 180, 82),
]


class Line:
    """A pseudo-terminal linked where the host looks for the device; the other end stays open, so
    the line stays up between the host's opens."""

    def __init__(self, link):
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        self.slave = slave
        self.buf = bytearray()
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(slave), link)

    def read(self, n, timeout):
        end = time.time() + timeout
        while len(self.buf) < n:
            left = end - time.time()
            if left <= 0:
                return None
            if select.select([self.master], [], [], left)[0]:
                try:
                    self.buf += os.read(self.master, 4096)
                except OSError:
                    time.sleep(0.05)
        data = bytes(self.buf[:n])
        del self.buf[:n]
        return data

    def write(self, data):
        os.write(self.master, data)


def field(text, width):
    """A fixed-width record field: at most width-1 characters, NUL-terminated."""
    return str(text).encode("latin-1")[:width - 1].ljust(width, b"\0")


class SpiroPro:
    def __init__(self, line, save):
        self.line, self.save = line, save
        self.last = b""
        self.clock_offset = datetime.timedelta(0)
        self.clock_set = False

    def state(self):
        return dict(device="SpiroPro", clock=self.clock().strftime("%Y-%m-%d %H:%M:%S"), clock_set=self.clock_set,
                    patients=[p[0] for p in PATIENTS])

    def clock(self):
        return datetime.datetime.now() + self.clock_offset

    def send(self, body):
        frame = b"B" + bytes([(len(body) + 6) >> 8, (len(body) + 6) & 0xFF]) + body
        self.last = frame + bytes([sum(frame) & 0xFF]) + b"\r\n"
        self.line.write(self.last)

    def run(self):
        while True:
            b = self.line.read(1, 3600)
            if b is None or b == b"\x06":
                continue
            if b == b"\x15":
                self.line.write(self.last)
            elif b == b"\x05":
                self.send(b"SpiroPro V2.00 G")
            elif b == b"A":
                head = self.line.read(2, 2)
                rest = self.line.read(((head[0] << 8) | head[1]) - 3, 2) if head else None
                if rest is None:
                    continue
                frame = b"A" + head + rest
                if sum(frame[:-3]) & 0xFF != frame[-3]:
                    self.line.write(b"\x15")
                    continue
                self.line.write(b"\x06")
                self.command(chr(frame[3]), frame[4:-3].decode("latin-1"))
                self.save(self.state())

    def command(self, cmd, payload):
        if cmd == "a":
            self.send(b"%03d" % len(PATIENTS))
        elif cmd == "p":
            self.send(self.patient(int(payload)))
        elif cmd == "m":
            self.send(self.measurement(int(payload[:3]), int(payload[3:])))
        elif cmd == "d":
            self.send(self.clock().strftime("%d.%m.%Y").encode())
        elif cmd == "t":
            self.send(self.clock().strftime("%H.%M.%S").encode())
        elif cmd in "DT":
            now = self.clock()
            if cmd == "D":
                d = datetime.datetime.strptime(payload.strip("\0"), "%d.%m.%Y")
                given = now.replace(year=d.year, month=d.month, day=d.day)
            else:
                t = datetime.datetime.strptime(payload.strip("\0"), "%H.%M.%S")
                given = now.replace(hour=t.hour, minute=t.minute, second=t.second)
            self.clock_offset = given - datetime.datetime.now()
            self.clock_set = True
            self.send(cmd.encode())
        else:
            self.send(cmd.encode())

    @staticmethod
    def patient(number):
        pid, first, last, gender, born, height, weight = PATIENTS[number - 1]
        age = datetime.date.today().year - born.year
        rec = (field(number, 4) + field(pid, 21) + field(last, 21) + field(first, 21) + field(born.strftime("%d.%m.%Y"), 11)
               + field(first[:4], 5) + field(age, 4) + field(gender, 4) + field(height, 4) + field(weight, 4) + field(1, 4)
               + field("0", 7) * 11 + field(0, 4) + field(1, 4) + field("0", 7) * 4)
        return rec

    def measurement(self, number, index):
        pid, first, last, gender, born, height, weight = PATIENTS[number - 1]
        fvc, fev1, pef = 4.1 - 0.3 * number, 3.3 - 0.3 * number, 8.1 - 0.5 * number
        results = [fvc, fvc, 1.9, fev1, fvc - 0.2, fvc - 0.1, pef, 1.2, 3.9, 6.7, 3.1, 5.2, 2.9, 4.4, fvc - 0.1,
                   100 * fev1 / fvc, 100 * fev1 / (fvc - 0.1)]
        rec = (b"!" + field(0, 6) * 4 + field(1, 6) + field(1, 4) + field(index, 4) + field(number, 4)
               + field(self.clock().strftime("%d.%m.%Y"), 11) + field(self.clock().strftime("%H:%M:%S"), 9)
               + b"".join(field("%.2f" % r, 7) for r in results) + field("0", 7) * 3
               + field(datetime.date.today().year - born.year, 4) + field(gender, 4) + field(1, 4) + field(height, 4) + field(weight, 4)
               + field(0, 6) + field("1.00", 7) * 2 + field("", 9) * 2 + field("", 17) * 2 + field("22", 7) + field("1013", 7)
               + field(50, 4) + field(0, 6) * 2 + field(0, 4) * 6)
        return rec


class FlowScreen:
    def __init__(self, line, save):
        self.line, self.save = line, save
        self.last = b""
        self.requests = []

    def state(self):
        return dict(device="FlowScreen", requests=self.requests, patients=[p[0] for p in PATIENTS])

    def send(self, xml):
        data = xml.encode("utf-8")
        self.last = b"\x01" + b"%05d" % len(data) + data + b"\x04"
        self.line.write(self.last)

    def run(self):
        while True:
            b = self.line.read(1, 3600)
            if b not in (b"\x01", b"\x15"):
                continue
            digits = self.line.read(5, 2)
            payload = self.line.read(int(digits), 2) if digits and digits.isdigit() else None
            if payload is None or self.line.read(1, 2) != b"\x04":
                continue
            text = payload.decode("utf-8", "replace")
            if "<PacketAck" in text:
                if ">NO<" in text:
                    self.line.write(self.last)
                continue
            self.answer(text)
            self.save(self.state())

    def answer(self, request):
        name = re.search(r"<(\w+Request)", request)
        name = name.group(1) if name else "?"
        self.requests.append(name)
        if name == "GetSystemInfoRequest":
            body = '<GetSystemInfoAnswer><SystemInfo DeviceIdentification="FlowScreen II" SerialNumber="4711" SoftwareRelease="1.00"/></GetSystemInfoAnswer>'
        elif name == "GetPatientListRequest":
            body = "<GetPatientListAnswer>%s</GetPatientListAnswer>" % "".join("<Entry %s/>" % self.attributes(p) for p in PATIENTS)
        elif name == "GetTestsRequest":
            pid = re.search(r'PatientID="([^"]*)"', request).group(1)
            body = "<GetTestsAnswer>%s</GetTestsAnswer>" % "".join(
                '<Patient %s/>%s' % (self.attributes(p), self.tests(i + 1)) for i, p in enumerate(PATIENTS) if p[0] == pid)
        else:
            body = '<EndTransferAnswer Result="0"/>'
        self.send('<Packet TPC="1" PC="0" FID="0">%s</Packet>' % body)

    @staticmethod
    def attributes(p):
        pid, first, last, gender, born, height, weight = p
        return ('PatientID="%s" Lastname="%s" Firstname="%s" Gender="%d" Height="%.1f" Weight="%.1f" Ethnic="1" '
                'DateOfBirth="%s" Pacemaker="0"' % (pid, last, first, 1 - gender, height, weight, born.isoformat()))

    @staticmethod
    def tests(number):
        """One baseline test: a kept trial with a flow-volume curve, and the best trial."""
        fvc, fev1, pef = 4.1 - 0.3 * number, 3.3 - 0.3 * number, 8.1 - 0.5 * number
        points = ";".join("%.2f,%.3f,%.3f" % (t / 10.0, fvc * t / 30.0, pef * (1 - t / 30.0)) for t in range(31))
        trial = ('<Spirometry MeasurementNumber="%d" DateTime="2024-01-02T10:0%d:00" IsBest="%s" FVC="%.2f" FEV1="%.2f" PEF="%.2f">'
                 '<SpirometryMeasurement Type="Forced"/><SpiroTrack Type="FV" Unit="l" DataFormat="TVF" Data="%s"/></Spirometry>')
        return ('<Test MeasurementType="0" TestType="0">%s%s</Test>'
                % (trial % (1, 0, "false", fvc, fev1, pef, points), trial % (2, 1, "true", fvc, fev1, pef, points)))


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--device", choices=["spiropro", "flowscreen"], required=True)
    parser.add_argument("--link", required=True)
    parser.add_argument("--state")
    args = parser.parse_args()

    def save(state):
        if args.state:
            with open(args.state + ".tmp", "w") as f:
                json.dump(state, f)
            os.replace(args.state + ".tmp", args.state)

    line = Line(args.link)
    device = (SpiroPro if args.device == "spiropro" else FlowScreen)(line, save)
    save(device.state())
    serve(line, device, args.link)


def serve(line, device, link):
    """Tells the terminal's name, answers until stopped, then removes the link."""
    print(os.ttyname(line.slave), flush=True)
    try:
        device.run()
    except KeyboardInterrupt:
        pass
    finally:
        if os.path.islink(link):
            os.remove(link)


if __name__ == "__main__":
    sys.exit(main())
