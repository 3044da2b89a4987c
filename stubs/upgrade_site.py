#!/usr/bin/env python3
"""Stand-in for the vendor's web site: the upgrade site, the error-report form and the form-to-mail
form. It listens on 127.0.0.1 only; the program reaches it unchanged through http_proxy (Mono
honours it), so the request line may carry the whole address.

  GET  <site path>                  the list page: one anchor per .mdu package in --packages
  GET  <site path>/<name>.mdf       the description file taken out of <name>.mdu
  GET  <site path>/<name>.mdu       the package
  POST .../ErrorReporterPostBack.asp   "OK" when the fields App and Details are posted
  POST .../FormToMail.asp              "OK" when txtEmailSubject and txtEmailBody are posted

Each form post is appended, decoded, as one JSON line to --record. --refuse answers every post
with "NO".

    upgrade_site.py --port 8089 --packages DIR [--record FILE] [--refuse]
"""
import argparse
import json
import os
import sys
import urllib.parse
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FORMS = {"ErrorReporterPostBack.asp": ("App", "Details"), "FormToMail.asp": ("txtEmailSubject", "txtEmailBody")}


class Site(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="text/plain"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        name = os.path.basename(path)
        folder = self.server.packages
        packages = sorted(f for f in os.listdir(folder) if f.endswith(".mdu"))
        if name.endswith(".mdu") and name in packages:
            with open(os.path.join(folder, name), "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        if name.endswith(".mdf") and name[:-4] + ".mdu" in packages:
            with zipfile.ZipFile(os.path.join(folder, name[:-4] + ".mdu")) as z:
                inner = [n for n in z.namelist() if n.endswith(".mdf")]
                return self.reply(200, z.read(inner[0]))
        if "." not in name:
            links = "".join('<a href="%s/%s">%s</a><br>\n' % (path.rstrip("/"), p, p) for p in packages)
            return self.reply(200, ("<html><body>\n%s</body></html>" % links).encode(), "text/html")
        self.reply(404, b"not found")

    def do_POST(self):
        name = os.path.basename(urllib.parse.urlsplit(self.path).path)
        data = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        fields = dict(urllib.parse.parse_qsl(data, keep_blank_values=True))
        if name not in FORMS:
            return self.reply(404, b"not found")
        if self.server.record:
            with open(self.server.record, "a") as f:
                f.write(json.dumps(dict(form=name, fields=fields)) + "\n")
        ok = all(k in fields for k in FORMS[name]) and not self.server.refuse
        self.reply(200, b"OK" if ok else b"NO")

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--port", type=int, default=8089)
    parser.add_argument("--packages", default=".")
    parser.add_argument("--record")
    parser.add_argument("--refuse", action="store_true")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Site)
    server.packages, server.record, server.refuse = args.packages, args.record, args.refuse
    print("listening", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
