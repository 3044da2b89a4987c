#!/usr/bin/env python3
"""Stand-ins for the serial devices: SpiroPro, FlowScreen and the ultrasonic sensor.

No device is attached to these machines. This program opens a pseudo-terminal, links it where the
serial port list finds it (for example /dev/ttyUSB9, which needs root), and answers as the device.
Mono opens the terminal as a serial port only with stubs/serial/ptyshim.so preloaded.

SpiroPro: the host opens a session with ENQ (0x05) and sends frames
    'A' | len hi | len lo | command | payload | sum | CR LF          len = whole frame
which the device acknowledges (0x06) and answers with 'B' frames of the same layout; it keeps its
patients and measurements, and a clock that the host can read and set. With --live, once the host
has found it, the person at the device starts a live forced test: an 'R' frame, then (after the host's
live acknowledgement) the patient, measurement mode, the test code, raw 7-byte curve frames, the
results and the end of the session.
FlowScreen: framed XML both ways, SOF 0x01 | 5-digit length | XML | EOF 0x04, answering system
info, the patient list, the tests of a patient and end of transfer.
Ultrasonic sensor: commands "DS <CMD>[ <DATA>]" CR, answered CR "aDS <CMD>[ <DATA>]" LF; after
"DS EI 7" it streams 10-byte 'V' frames of one manoeuvre (3 l out, 3 l in, then still air) until
"DS EI 0". Still air is sent slowly once the host has had enough of it to see the blow's end.

What each holds is written to the --state file (JSON) after every change.

    serial_devices.py --device spiropro|flowscreen|uss --link /dev/ttyUSB9 [--state FILE] [--live]
"""
import argparse
import ctypes
import datetime
import itertools
import json
import math
import os
import pty
import re
import select
import struct
import sys
import termios
import time
import tty

PATIENTS = [  # the fixed stored patients: id, first, last, gender (0 male), birth, height cm, weight kg
    ("SP001", "Anna", "Smith", 1, datetime.date(1970, 3, 2), 165, 60),
    ("SP002", "John", "Brown", 0, datetime.date(1955, 7, 14), 180, 82),
]


class Line:
    """A pseudo-terminal linked where the host looks for the device; the other end stays open, so
    the line stays up between the host's opens. It counts the host's handles on the terminal
    (inotify): while the host holds none, what the device sends goes nowhere, as on a cable that
    nobody listens to, and the host finds no stale bytes when it comes back."""

    IN_OPEN, IN_CLOSE = 0x20, 0x18

    def __init__(self, link):
        self.master, slave = pty.openpty()
        tty.setraw(slave)
        self.slave = slave
        self.buf = bytearray()
        self.handles = 0
        libc = ctypes.CDLL(None, use_errno=True)
        self.watch = libc.inotify_init1(os.O_NONBLOCK)
        libc.inotify_add_watch(self.watch, os.ttyname(slave).encode(), self.IN_OPEN | self.IN_CLOSE)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(slave), link)

    def host(self):
        """Whether the host holds the line open; when it has closed its last handle, what was sent
        to it and not read is dropped."""
        try:
            events = os.read(self.watch, 4096)
        except BlockingIOError:
            events = b""
        for i in range(0, len(events), 16):          # a file's events carry no name
            mask = struct.unpack_from("I", events, i + 4)[0]
            if mask & self.IN_OPEN:
                self.handles += 1
            elif mask & self.IN_CLOSE and self.handles > 0:
                self.handles -= 1
                if self.handles == 0:
                    termios.tcflush(self.slave, termios.TCIFLUSH)
        return self.handles > 0

    def read(self, n, timeout):
        end = time.time() + timeout
        while len(self.buf) < n:
            left = end - time.time()
            ready = select.select([self.master, self.watch], [], [], max(0, left))[0]
            if self.watch in ready:
                self.host()
            if self.master in ready:
                try:
                    self.buf += os.read(self.master, 4096)
                except OSError:
                    time.sleep(0.05)
            elif not ready and left <= 0:
                return None
        data = bytes(self.buf[:n])
        del self.buf[:n]
        return data

    def write(self, data):
        if self.host():
            os.write(self.master, data)


def field(text, width):
    """A fixed-width record field: at most width-1 characters, NUL-terminated."""
    return str(text).encode("latin-1")[:width - 1].ljust(width, b"\0")


class SpiroPro:
    def __init__(self, line, save, live=False):
        self.line, self.save = line, save
        self.last = b""
        self.clock_offset = datetime.timedelta(0)
        self.clock_set = False
        self.live = "waiting" if live else "off"

    def state(self):
        return dict(device="SpiroPro", clock=self.clock().strftime("%Y-%m-%d %H:%M:%S"), clock_set=self.clock_set,
                    patients=[p[0] for p in PATIENTS], live=self.live)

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
                if frame[3] == ord("Z") and self.live == "waiting":
                    self.line.read(1, 2)
                    time.sleep(1)
                    self.live_test()
                    self.save(self.state())

    def acked(self, body):
        self.send(body)
        return self.line.read(1, 5) == b"\x06"

    def live_test(self):
        """A forced blow started at the device: 1.8 s of curve, 12 ms a point."""
        self.send(b"R")
        seen = b""
        while not seen.endswith(b"\x41\x00\x07\x07\x4f\r\n"):
            b = self.line.read(1, 60)
            if b is None:
                self.live = "not acknowledged"
                return
            seen = seen[-6:] + b
        if not (self.acked(self.patient(1)) and self.acked(b"\x06") and self.acked(b"\x0a")):
            self.live = "stopped"
            return
        fvc, tau, step = 3.5, 0.35, 0.012
        volume = [fvc * (1 - math.exp(-i * step / tau)) for i in range(151)]
        flow = [fvc / tau * math.exp(-i * step / tau) for i in range(151)]
        for i in range(151):
            self.line.write(self.live_frame(0xFF, i & 0x0F, flow[i], volume[i]))
        self.line.write(self.live_frame(0xFF, 0x10, 0, fvc))
        for body in (self.measurement(1, 1, self.curve_results(volume, flow, step)), b"%", b"\x07"):
            self.acked(body)
        self.live = "done"

    @staticmethod
    def live_frame(sig, number, flow, volume):
        ml_s, ml = int(round(abs(flow) * 1000)) & 0x7FFF, (int(round(volume * 1000)) + 32768) & 0xFFFF
        frame = bytes([sig, number, ml_s & 0xFF, (ml_s >> 8) | (0x80 if flow >= 0 else 0), ml & 0xFF, ml >> 8])
        return frame + bytes([sum(frame) & 0xFF])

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

    @staticmethod
    def curve_results(volume, flow, step):
        """VC, FVC, FEV0.5, FEV1, FEV3, FEV6, PEF, MEF25, MEF50, MEF75 (x % of FVC left to blow), MMEF,
        PIF, FIV1, MIF50, FIVC, FEV1/FVC and FEV1/FEV6 (%) of a blow out sampled every step seconds
        (no breath in)."""
        fvc = max(volume)
        fev = [volume[min(int(round(s / step)), len(volume) - 1)] for s in (0.5, 1, 3, 6)]
        marks = [next(i for i, v in enumerate(volume) if v >= part * fvc) for part in (0.25, 0.5, 0.75)]
        mmef = 0.5 * fvc / ((marks[2] - marks[0]) * step)
        return [fvc, fvc] + fev + [max(flow)] + [flow[i] for i in marks[::-1]] + [mmef, 0, 0, 0, 0, 100 * fev[1] / fvc, 100 * fev[1] / fev[3]]

    def measurement(self, number, index, results=None):
        pid, first, last, gender, born, height, weight = PATIENTS[number - 1]
        fvc, fev1, pef = 4.1 - 0.3 * number, 3.3 - 0.3 * number, 8.1 - 0.5 * number
        results = results or [fvc, fvc, 1.9, fev1, fvc - 0.2, fvc - 0.1, pef, 1.2, 3.9, 6.7, 3.1, 5.2, 2.9, 4.4, fvc - 0.1,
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


class UltraSonicSensor:
    QUIET_FAST = 3600  # still-air frames at full rate: the host's blow-end window needs about 3500

    def __init__(self, line, save):
        self.line, self.save = line, save
        self.commands = []
        self.pending = b""

    def state(self):
        return dict(device="UltraSonicSensor", commands=self.commands)

    def reply(self, command, data=None):
        self.line.write(b"\raDS " + command.encode() + (b" " + data.encode() if data else b"") + b"\n")

    def next_command(self, timeout):
        """The next "DS ..." command up to its CR, or None."""
        end = time.time() + timeout
        while b"\r" not in self.pending:
            b = self.line.read(1, max(0.0, end - time.time()))
            if b is None:
                return None
            self.pending += b
        text, _, self.pending = self.pending.partition(b"\r")
        text = text[text.rfind(b"DS "):].decode("latin-1") if b"DS " in text else ""
        return text[3:] if text else self.next_command(max(0.0, end - time.time()))

    def run(self):
        while True:
            command = self.next_command(3600)
            if command is None:
                continue
            self.commands.append(command)
            name = command[:2]
            if name == "ID":
                self.reply("ID", "DS V1.00 0")
            elif name == "ZF":
                self.reply("ZF", "0")
            elif command == "EI 7":
                self.reply("EI")
                self.stream()
                self.reply("EI")
            else:
                self.reply(name)
            self.save(self.state())

    @staticmethod
    def manoeuvre():
        """(flow ml/s, volume ml) every 2 ms: out 3 l in 1 s, in 3 l in 2 s; out is negative."""
        points, volume = [], 0.0
        for sign, count in ((-1, 500), (1, 1000)):
            for i in range(count):
                flow = sign * 3000 * math.pi / (2 * count * 0.002) * math.sin(math.pi * i / count)
                volume += flow * 0.002
                points.append((int(flow), int(round(volume))))
        return [(0, 0)] * 50 + points + [(0, 0)]

    @staticmethod
    def frame(counter, flow, volume):
        """A 'V' frame; a counter or value byte of CR or LF is moved by one, so that no frame reads as a reply."""
        def word(v):
            v &= 0xFFFF
            while (v >> 8) in (10, 13) or (v & 0xFF) in (10, 13):
                v = (v + 1) & 0xFFFF
            return [v >> 8, v & 0xFF]
        body = [0x56, counter + (counter in (10, 13))] + [0] + word(flow) + word(volume) + [0]
        for pressure in range(256):
            frame = body + [pressure]
            chk = sum(frame) & 0xFF
            if pressure not in (10, 13) and chk not in (10, 13):
                return bytes(frame + [chk])

    def stream(self):
        """Streams until "DS EI 0" arrives."""
        points = self.manoeuvre()
        started = time.time()
        for i in itertools.count():
            flow, volume = points[min(i, len(points) - 1)]
            due = started + 0.002 * i if i < len(points) + self.QUIET_FAST else time.time() + 0.25
            while True:
                command = self.next_command(max(0.0, due - time.time()))
                if command is not None:
                    self.commands.append(command)
                    if command == "EI 0":
                        return
                if time.time() >= due:
                    break
            self.line.write(self.frame(i & 0xFF, flow, volume))


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--device", choices=["spiropro", "flowscreen", "uss"], required=True)
    parser.add_argument("--link", required=True)
    parser.add_argument("--state")
    parser.add_argument("--live", action="store_true", help="SpiroPro: start a live test once found")
    args = parser.parse_args()

    def save(state):
        if args.state:
            with open(args.state + ".tmp", "w") as f:
                json.dump(state, f)
            os.replace(args.state + ".tmp", args.state)

    line = Line(args.link)
    if args.device == "spiropro":
        device = SpiroPro(line, save, args.live)
    else:
        device = (FlowScreen if args.device == "flowscreen" else UltraSonicSensor)(line, save)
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
