#!/usr/bin/env python3
"""Stand-in for a FenvoRo family device (MicroLoop, MicroLab, MicroDL, ... ) on USB.

No device is attached to these machines. This program opens a pseudo-terminal, links it where
the Device library's UsbLink looks for the USB device (its setting DEVICE_USB_PATH names the
link), and answers the MMPacket protocol as the model whose identification text it is given:

    0x02 | type | len hi | len lo | payload | sum8(type, len, payload)     len = payload + 1
    ACK 0xFB, NACK 0x15 (either side); the device ACKs every valid frame it receives.

Its answers are computed from what it receives and what it holds: version history records and
module files it is sent, the kernel it is flashed with, the clock it is set to, the patients it
is given; format erases its stored tests, a live test streams a curve and sends the results of
that curve (in the Mk8 layouts for an Mk8), and ends when the host closes the line. Only its
identity (text, serial number, base modules) and its stored patients are fixed. What it holds
is written to the --state file (JSON) after every change.

    fenvoro_device.py --link PATH [--ident "MicroLoop V5.10"] [--state FILE]
                      [--stop-after N | --stop-at PACKET_TYPE] [--resume-after SECONDS] [--corrupt N]

--stop-after N stops answering after the N-th frame received, --stop-at PT_... at the first frame
of that type (and either resumes after --resume-after seconds, if given), and --corrupt N sends its N-th frame with a wrong checksum once, to exercise the
error and retry paths.
"""
import argparse
import datetime
import json
import os
import sys
import time

from serial_devices import Line, serve

STX, ACK, NACK = 0x02, 0xFB, 0x15
NAMES = """PT_ACK PT_ACK_LAUNCH_APP_MODULES PT_ACK_PC_PATIENT_OPERATION PT_ACK_UNIT_INFO PT_CALIB_REQ
PT_DELETE_PROGRAM PT_DL_ACK PT_DL_TIME PT_DOWNLOAD_FILE PT_DOWNLOAD_FILE_ACK PT_EXAM_END PT_EXAM_START
PT_EX_NACK PT_LAUNCH_APP_MODULES PT_LOAD_APP_KERNEL PT_MULTIPLE_PACKET_END PT_MULTIPLE_PACKET_START
PT_ONE_PACKET PT_PATIENT_DETAILS PT_PAT_END PT_PAT_START PT_PC_PATIENT_OPERATION PT_PROGRAM_LINE
PT_QUIT_BOOTSTRAPMODE PT_REBOOT PT_RESETUNIT PT_SET_ACCEPTABLE_VALUE PT_SET_BOOTSRTAPMODE PT_SET_UNIT
PT_SHOW_WAIT_BITMAP PT_TEST_END PT_TEST_START PT_TIME PT_TODAY_LIST PT_TODAY_LIST_ACK PT_UNIT_INFO
PT_UNIT_MODULES PT_UNIT_MODULES_ACK PT_UPLOAD_ALL_STUFF PT_UPLOAD_DATA_VERSION PT_UPLOAD_NEW_STUFF
PT_UPLOAD_NEW_STUFF_END PT_UPLOAD_NEW_STUFF_START PT_VERSION_HISTORY PT_VERSION_HISTORY_ACK""".split()
PT = {name: i + 1 for i, name in enumerate(NAMES)}   # the numbering of MMPacket.PacketType
SEGMENT = 512                                          # kernel segment size asked of the PC
SERIAL = bytes([0x01, 0x02, 0x03])
PATIENTS = [  # the fixed stored patients: id, first, last, gender, birth (d, m, y), height, weight
    ("P0001", "Anna", "Smith", 1, (2, 3, 1970), 165, 60),
    ("P0002", "John", "Brown", 0, (14, 7, 1955), 180, 82),
]


def be16(v):
    return bytes([(v >> 8) & 0xFF, v & 0xFF])


def text(s, width):
    return s.encode("latin-1")[:width - 1].ljust(width, b"\0")


class Device:
    def __init__(self, args):
        self.args = args
        self.ident = args.ident
        self.mk8 = "mk8" in self.ident
        self.extended = self.mk8 and float(self.ident.split("V")[-1]) >= 2.4   # longer Mk8 records from 2.40
        self.microdl = "MicroDL" in self.ident
        self.line = Line(args.link)
        self.read, self.write = self.line.read, self.line.write
        self.last_frame = b""
        self.frames = 0
        self.sent = 0
        self.silent_until = None
        self.bootstrap = False
        self.history = []                       # 38-byte records as sent
        self.files = {}
        self.current_file = None
        self.kernel = None
        self.clock_offset = datetime.timedelta(0)
        self.clock_set = False
        self.patients = [dict(id=p[0], first=p[1], last=p[2], gender=p[3], dob=p[4], height=p[5], weight=p[6], tests=1, new=True)
                         for p in PATIENTS]
        self.config = []
        self.today = []
        self.save()

    # ----- what it holds -------------------------------------------------------------------
    def clock(self):
        return datetime.datetime.now() + self.clock_offset

    def save(self):
        if not self.args.state:
            return
        state = dict(ident=self.ident, bootstrap=self.bootstrap, frames=self.frames,
                     clock=self.clock().strftime("%Y-%m-%d %H:%M"), clock_set=self.clock_set,
                     history=[self.history_text(r) for r in self.history],
                     files={n: len(d) for n, d in self.files.items()},
                     kernel=self.kernel, patients=[p["id"] for p in self.patients],
                     tests=sum(p["tests"] for p in self.patients), config=self.config, today=self.today)
        tmp = self.args.state + ".tmp"
        with open(tmp, "w") as f:
            json.dump(state, f)
        os.replace(tmp, self.args.state)

    @staticmethod
    def history_text(r):
        keyword = r[0:21].split(b"\0")[0].decode("latin-1")
        number = r[21:32].split(b"\0")[0].decode("latin-1")
        return "%s %s %d/%d/%d %d:%d" % (keyword, number, r[32], r[33], (r[34] << 8) | r[35], r[36], r[37])

    def modules(self):
        """The base system from the identity, then one entry per module folder it was sent."""
        name = self.ident.split(" V")[0].split(" v")[0].replace(" mk8", "_Mk8").replace(" ", "_")
        if not self.mk8 and "MicroLoop" in name or "MicroLab" in name and not self.mk8:
            name += "_Mk6"
        version = "".join(c for c in self.ident.split("V")[-1] if c.isdigit())[:3].ljust(3, "0")
        text_ = "[%s%s][110Spirometry]" % (version, name)
        if self.mk8:
            text_ += "[100MVV]"
        for folder in sorted({n.split("/")[1] for n in self.files if n.count("/") > 1}):
            text_ += "[100%s]" % folder
        return text_

    # ----- line -----------------------------------------------------------------------------
    def send(self, ptype, payload=b""):
        body = bytes([PT[ptype]]) + be16(len(payload) + 1) + payload
        self.last_frame = bytes([STX]) + body + bytes([sum(body) & 0xFF])
        self.sent += 1
        if self.sent == self.args.corrupt:
            self.write(self.last_frame[:-1] + bytes([(self.last_frame[-1] + 1) & 0xFF]))
        else:
            self.write(self.last_frame)

    def send_paced(self, ptype, payload=b""):
        """One frame of a sequence: sent, then the PC's ACK is waited for a moment."""
        self.send(ptype, payload)
        end = time.time() + 1.0
        while time.time() < end:
            b = self.read(1, end - time.time())
            if b is None or b[0] == ACK:
                return
            if b[0] == NACK:
                self.write(self.last_frame)
            else:
                self.line.buf[0:0] = b
                return

    def wait_ack(self, timeout=3.0):
        end = time.time() + timeout
        while time.time() < end:
            b = self.read(1, end - time.time())
            if b is None or b[0] == ACK:
                return

    def multi(self, data, chunk=500):
        self.send_paced("PT_MULTIPLE_PACKET_START")
        for seq, i in enumerate(range(0, len(data), chunk)):
            self.send_paced("PT_ONE_PACKET", bytes([seq & 0xFF]) + data[i:i + chunk])
        self.send_paced("PT_MULTIPLE_PACKET_END")

    def run(self):
        while True:
            b = self.read(1, 3600)
            if b is None:
                continue
            if b[0] == NACK and self.last_frame:
                self.write(self.last_frame)
                continue
            if b[0] != STX:
                continue                          # PC ACKs and anything it does not understand
            header = self.read(3, 1.0)
            if header is None:
                continue
            length = (header[1] << 8) | header[2]
            body = self.read(length, 1.0)
            if body is None or length < 1:
                continue
            self.frames += 1
            if self.silent_until is not None and time.time() < self.silent_until:
                continue
            stop_here = self.args.stop_at and 1 <= header[0] <= len(NAMES) and NAMES[header[0] - 1] == self.args.stop_at
            if (0 <= self.args.stop_after < self.frames or stop_here) and self.silent_until is None:
                self.silent_until = time.time() + (self.args.resume_after or 1e9)
                continue
            if (sum(header) + sum(body[:-1])) & 0xFF != body[-1]:
                self.write(bytes([NACK]))
                continue
            self.write(bytes([ACK]))
            name = NAMES[header[0] - 1] if 1 <= header[0] <= len(NAMES) else None
            handler = getattr(self, "on_" + name[3:].lower(), None) if name else None
            if handler:
                handler(body[:-1])
            self.save()

    # ----- identification and unit data -------------------------------------------------------
    def on_unit_info(self, p):
        ident = self.ident.replace(" V", " Bootstrap V", 1) if self.bootstrap else self.ident
        self.send("PT_ACK_UNIT_INFO", ident.encode("latin-1") + b"\0")

    def on_unit_modules(self, p):
        self.send("PT_UNIT_MODULES_ACK", self.modules().encode("latin-1") + b"\0")

    def on_calib_req(self, p):
        c = self.clock()
        self.send("PT_TIME", bytes([c.minute, c.hour, c.day, c.month, c.year % 100]))

    def on_set_bootsrtapmode(self, p):
        self.bootstrap = True

    def on_quit_bootstrapmode(self, p):
        self.bootstrap = False

    on_reboot = on_quit_bootstrapmode

    def on_version_history(self, p):
        if len(p) >= 38:
            self.history.append(bytes(p[:38]))
            self.send("PT_VERSION_HISTORY_ACK")
            return
        records = b"".join(self.history)
        self.send_paced("PT_MULTIPLE_PACKET_START")
        for seq, i in enumerate(range(0, len(records), 38 * 12)):
            self.send_paced("PT_ONE_PACKET", bytes([seq]) + records[i:i + 38 * 12] + b"\0")
        self.send_paced("PT_MULTIPLE_PACKET_END")

    def on_time(self, p):
        if len(p) >= 5:
            self.set_clock(p)
            self.send("PT_TIME", bytes(p[:5]))

    def set_clock(self, p):
        minute, hour, day, month, year = p[:5]
        self.clock_offset = datetime.datetime(2000 + year, month, day, hour, minute) - datetime.datetime.now()
        self.clock_set = True

    def on_pat_end(self, p):
        """Format: every stored test is erased."""
        for patient in self.patients:
            patient["tests"] = 0
        self.send("PT_UPLOAD_NEW_STUFF_END")

    # ----- upgrade ----------------------------------------------------------------------------
    def on_launch_app_modules(self, p):
        if len(p) == 0:
            self.send("PT_ACK_LAUNCH_APP_MODULES", SERIAL)
        else:
            self.live(p)

    def on_download_file(self, p):
        length = (p[0] << 16) | (p[1] << 8) | p[2]
        name = p[13:].split(b"\0")[0].decode("latin-1").replace("\\", "/").replace("dev0:", "dev0")
        self.current_file = [name, length, bytearray()]
        self.send("PT_DOWNLOAD_FILE_ACK")

    def on_dl_time(self, p):
        if self.current_file is None:              # MicroDL: set the clock
            self.set_clock(p)
            self.config.append("time %02d:%02d %02d/%02d/%02d" % (p[1], p[0], p[2], p[3], p[4]))
            self.last_frame = b""
            self.send("PT_DL_ACK")
            return
        name, length, data = self.current_file
        data += p
        if len(data) >= length:
            self.files[name] = bytes(data[:length])
            self.current_file = None
        self.send("PT_DOWNLOAD_FILE_ACK")

    def on_load_app_kernel(self, p):
        """The raw kernel exchange: flash writer, then the kernel in segments, first block last."""
        self.send("PT_ACK")
        self.wait_ack()
        size = self.read(2, 30)
        if size is None:
            return
        self.write(size)
        writer = self.read((size[0] << 8) | size[1], 30)
        self.write(be16(SEGMENT))
        header = self.read(4, 30)
        rest = (header[1] << 16) | (header[2] << 8) | header[3]
        n = min(SEGMENT, rest)
        blocks = [self.read(n + 2, 30)[:n]]
        rest -= n
        while True:
            self.write(b"\0")
            n = min(SEGMENT, max(rest, 0))
            block = self.read(1 + n + 2, 30)
            blocks.append(block[1:1 + n])
            rest -= n
            if rest <= 0:
                break
        self.write(b"\0")                           # the PC answers with a lone 0x01
        self.read(1, 30)
        self.write(b"\x22")                         # flash written: the PC sends the first block
        first = self.read(SEGMENT + 2, 30)[:SEGMENT]
        self.write(b"\0")
        self.read(1, 30)
        kernel = first + b"".join(blocks)
        self.kernel = dict(writer=len(writer), length=len(kernel), sum=sum(kernel) & 0xFFFF)
        if not self.mk8:
            self.write(b"\x22")
        self.bootstrap = False

    # ----- upload -------------------------------------------------------------------------------
    def on_upload_all_stuff(self, p):
        """All patients; with a 16-byte ID after the module bytes (Mk8 upload single), that one."""
        pid = p[-16:].split(b"\0")[0].decode("latin-1") if len(p) >= 16 else None
        self.upload([q for q in self.patients if pid is None or q["id"] == pid])

    def on_upload_new_stuff(self, p):
        self.upload([q for q in self.patients if q["new"]])

    def upload(self, patients):
        self.send_paced("PT_UPLOAD_NEW_STUFF_START", be16(len(patients)))
        now = self.clock()
        for q in patients:
            rec = bytearray(124 if self.mk8 else 62)
            rec[0:15] = text(q["id"], 15)
            rec[16:28] = text(q["first"], 12)
            rec[29:41] = text(q["last"], 12)
            rec[42:44] = be16(q["gender"])
            rec[44], rec[45] = q["dob"][0], q["dob"][1]
            rec[46:48] = be16(q["dob"][2])
            rec[48], rec[49] = now.day, now.month
            rec[50:52] = be16(now.year)
            rec[52:54], rec[54:56], rec[56:58], rec[58:60] = be16(q["height"]), be16(q["weight"]), be16(1), be16(100)
            self.send_paced("PT_PAT_START", bytes(rec))
            for _ in range(q["tests"]):
                when = bytes([now.second, now.minute, now.hour, now.day, now.month, now.year % 100])
                self.send_paced("PT_EXAM_START", when + be16(0) + be16(q["height"]) + be16(q["weight"]) + be16(0) + b"\0")
                volume, flow = forced_curve()
                if self.mk8:
                    record = mk8_results(when, volume, flow, self.extended)
                    self.send_paced("PT_TEST_START", when + be16(0) + be16(len(record)))
                else:
                    record = results(volume, flow, count=1)
                    self.send_paced("PT_TEST_START", when + be16(1) + be16(len(record)))
                self.multi(record)
                self.send_paced("PT_TEST_END")
                self.send_paced("PT_EXAM_END")
            self.send_paced("PT_PAT_END")
            q["new"] = False
        self.send_paced("PT_UPLOAD_NEW_STUFF_END")

    # ----- live test and calibration check -----------------------------------------------------
    def live(self, p):
        test = p[3]
        self.send("PT_LAUNCH_APP_MODULES", bytes(p))
        self.wait_ack()
        time.sleep(0.15)
        if test in (1, 2):
            volume, flow = relaxed_curve(-1 if test == 2 else 1)
        elif test == 4:
            volume, flow = tidal_curve()
        else:
            volume, flow = forced_curve()
        sign = -1 if test == 1 and not self.mk8 else 1   # the base models' driver inverts test 1's volume
        self.write(bytes([0x7F, 2, 0, 10]))
        for i, (v, f) in enumerate(zip(volume, flow)):
            if not self.line.handles:
                return                              # the host left (seen by the last write): the test ends
            self.write(be16(int(round(sign * v * 1000)) & 0xFFFF) + be16(int(round(f * 1000)) & 0xFFFF))
            if test == 4 and i == len(volume) // 2:
                self.write(bytes([0x7F, 5, 0, 0]))
            time.sleep(0.002)
        self.write(bytes([0x7F, 0xFF, 0, 0]))
        time.sleep(0.1)
        if self.mk8:
            self.multi(mk8_forced(volume, flow, self.extended) if test == 3 else mk8_relaxed(volume, flow, test))
        elif test in (1, 2):
            vc = max(volume, key=abs)
            self.multi(be16(int(round(vc * 100)) & 0xFFFF))
        else:
            self.multi(results(volume, flow, count=1))

    # ----- today list (Mk8) and configuration (MicroDL) -----------------------------------------
    def on_today_list(self, p):
        pid = p[1:17].split(b"\0")[0].decode("latin-1")
        self.today.append(pid)
        known = any(q["id"] == pid for q in self.patients)
        self.send("PT_TODAY_LIST_ACK", bytes([0 if known else 1]))

    def on_pc_patient_operation(self, p):
        pid = p[2:18].split(b"\0")[0].decode("latin-1")
        self.patients.append(dict(id=pid, first="", last="", gender=0, dob=(1, 1, 1980), height=170, weight=70, tests=0, new=False))
        self.send("PT_ACK_PC_PATIENT_OPERATION", b"\0")

    def on_resetunit(self, p):
        self.config = []
        self.send("PT_ACK")

    def on_patient_details(self, p):
        self.config.append("patient %s" % p[16:37].split(b"\0")[0].decode("latin-1"))

    def on_set_unit(self, p):
        self.config.append("unit " + " ".join(str(b) for b in p))

    def on_set_acceptable_value(self, p):
        self.config.append("level %d %d" % ((p[0] << 8) | p[1], (p[2] << 8) | p[3]))


# ----- curves and their results ------------------------------------------------------------------
def forced_curve(fvc=4.0, tau=0.45, seconds=4.0, step=0.01):
    """A forced expiration followed by a full inspiration (l, l/s)."""
    import math
    volume, flow = [], []
    t = 0.0
    while t < seconds:
        volume.append(fvc * (1 - math.exp(-t / tau)))
        flow.append(fvc / tau * math.exp(-t / tau))
        t += step
    top = volume[-1]
    for i in range(1, 201):
        volume.append(top - top * i / 200)
        flow.append(-top / 2.0)
    return volume, flow


def relaxed_curve(sign, vc=3.5, seconds=4.0, step=0.01):
    n = int(seconds / step)
    return [sign * vc * i / n for i in range(n + 1)], [sign * vc / seconds] * (n + 1)


def tidal_curve(tv=0.5, breaths=4, step=0.01):
    import math
    volume, flow = [], []
    for i in range(int(breaths * 4 / step)):
        t = i * step
        volume.append(tv / 2 * (1 - math.cos(2 * math.pi * t / 4)))
        flow.append(tv / 2 * 2 * math.pi / 4 * math.sin(2 * math.pi * t / 4))
    return volume, flow


def results(volume, flow, count):
    """The 854-byte results record of the base models, computed from a curve sampled every
    10 ms: words (high byte first, x100) VC 0, FEV1 4, FVC 10, PEF 12, MMEF 36, FIVC 46, PIF 48,
    TV 64; no curve points; the test count at 852."""
    exp = [v for v, f in zip(volume, flow) if f >= 0]
    fvc = max(exp) if exp else 0.0
    fev1 = exp[min(100, len(exp) - 1)] if exp else 0.0
    pef = max(flow)
    fivc = fvc - min(volume[volume.index(fvc):]) if exp else 0.0
    pif = -min(flow)
    mid = [f for v, f in zip(volume, flow) if f >= 0 and 0.25 * fvc <= v <= 0.75 * fvc]
    mmef = sum(mid) / len(mid) if mid else 0.0
    r = bytearray(854)
    for offset, value in ((0, fvc), (4, fev1), (10, fvc), (12, pef), (20, 100 * fev1 / fvc if fvc else 0),
                          (36, mmef), (46, fivc), (48, pif), (64, max(volume) - min(volume))):
        r[offset:offset + 2] = be16(int(round(value * 100)) & 0xFFFF)
    r[852:854] = be16(count)
    return bytes(r)


def mk8_forced(volume, flow, extended):
    """The Mk8 forced record of 692 bytes (712 from firmware 2.40) holding VC, FEV1, FVC, PEF,
    MMEF, FIVC and PIF as the base record has them, and no curve points."""
    base = results(volume, flow, count=1)
    record = bytearray(712 if extended else 692)
    for offset, plain, wide in ((0, 0, 0), (4, 4, 6), (10, 10, 12), (12, 12, 14), (36, 36, 42), (46, 48, 56), (48, 50, 58)):
        at = wide if extended else plain
        record[at:at + 2] = base[offset:offset + 2]
    return bytes(record)


def mk8_relaxed(volume, flow, test):
    """The Mk8 relaxed record (238 bytes): words (high byte first, x100) EVC 0 and IVC 2, the
    volume breathed out and in, and TV 6 for a tidal test (4); no tidal points."""
    out = [v for v, f in zip(volume, flow) if f > 0]
    into = [v for v, f in zip(volume, flow) if f < 0]
    r = bytearray(238)
    for offset, value in ((0, max(out) - min(out) if out else 0), (2, max(into) - min(into) if into else 0),
                          (6, max(volume) - min(volume) if test == 4 else 0)):
        r[offset:offset + 2] = be16(int(round(value * 100)))
    return bytes(r)


def mk8_results(when, volume, flow, extended):
    """The Mk8 results: a 16-byte header (times of the forced and the relaxed tests, their counts
    low byte first), then one forced record."""
    return when + when + bytes([1, 0, 0, 0]) + mk8_forced(volume, flow, extended)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--link", required=True)
    parser.add_argument("--ident", default="MicroLoop V5.10")
    parser.add_argument("--state")
    parser.add_argument("--stop-after", type=int, default=-1)
    parser.add_argument("--resume-after", type=float, default=0)
    parser.add_argument("--corrupt", type=int, default=0)
    parser.add_argument("--stop-at")
    args = parser.parse_args()
    device = Device(args)
    serve(device.line, device, args.link)


if __name__ == "__main__":
    sys.exit(main())
