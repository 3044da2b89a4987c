#!/usr/bin/env python3
"""Builds a test upgrade package (.mdu) from plain files, as the Upgrade Utility reads it:

    <name>.mdu = zip of <name>.mdf (the description) and <name>.mup
    <name>.mup = zip of mlwrtkrn.cde, mlkern.cde (the kernel) and dev0/<MODULE>/<file> (module files)

    make_upgrade.py OUT.mdu [--devices "MicroLoop Mk6"] [--version 5.20] [--backup] [--date 01/02/2010]

The description's lines: compatible devices, "Backup" (kernel not sent) or "Full", version number,
short description, inner package name, "keyword,date,time". No entry is encrypted.
"""
import argparse
import io
import os
import zipfile


def build(out, devices, version, backup, date="01/02/2010"):
    name = os.path.splitext(os.path.basename(out))[0]
    mdf = "\r\n".join([devices, "Backup" if backup else "Full", version,
                       "Firmware %s for %s" % (version, devices), name + ".mup",
                       "V%s,%s,12:00" % (version.replace(".", "_"), date)]) + "\r\n"
    inner = io.BytesIO()
    with zipfile.ZipFile(inner, "w") as mup:
        mup.writestr(name + ".mdf", mdf)
        mup.writestr("mlwrtkrn.cde", bytes(range(256)) * 4)
        mup.writestr("mlkern.cde", bytes((i * 7) & 0xFF for i in range(1300)))
        mup.writestr("dev0/BASE/base.bin", bytes((i * 3) & 0xFF for i in range(700)))
        mup.writestr("dev0/SPIRO/spiro.txt", "spirometry module " + version)
        mup.writestr("dev0/SPIRO/notes.scc", "not sent")
    with zipfile.ZipFile(out, "w") as mdu:
        mdu.writestr(name + ".mdf", mdf)
        mdu.writestr(name + ".mup", inner.getvalue())


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("out")
    parser.add_argument("--devices", default="MicroLoop Mk6")
    parser.add_argument("--version", default="5.20")
    parser.add_argument("--backup", action="store_true")
    parser.add_argument("--date", default="01/02/2010")
    args = parser.parse_args()
    build(args.out, args.devices, args.version, args.backup, args.date)
