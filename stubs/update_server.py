#!/usr/bin/env python3
"""Stand-in for the update server at taldavik.example, which is not reachable here.

Serves one release file on 127.0.0.1 and, at every other path, the manifest
{"latest": {"version", "url", "size", "sha256", "signature"}} built from it: the url points
at its own copy of the file, size and sha256 come from the file's bytes, version and
signature are taken as given. It cannot sign with Taldavik's keys and does not pretend to.
--set KEY=VALUE replaces one manifest field, for trying the program's release checks.
The query string is ignored. Prints the port it listens on, then serves until killed.

Usage: update_server.py FILE VERSION SIGNATURE [--set KEY=VALUE ...]
"""
import argparse
import hashlib
import http.server
import json

parser = argparse.ArgumentParser()
parser.add_argument("file")
parser.add_argument("version")
parser.add_argument("signature")
parser.add_argument("--set", action="append", default=[], metavar="KEY=VALUE")
args = parser.parse_args()

with open(args.file, "rb") as f:
    release = f.read()
FILE_PATH = "/office/download/FendeVo-Setup.exe"


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] == FILE_PATH:
            body, kind = release, "application/octet-stream"
        else:
            latest = {"version": args.version, "url": "http://127.0.0.1:%d%s" % (server.server_port, FILE_PATH),
                      "size": len(release), "sha256": hashlib.sha256(release).hexdigest(), "signature": args.signature}
            for pair in args.set:
                key, value = pair.split("=", 1)
                latest[key] = int(value) if value.lstrip("-").isdigit() else value
            body, kind = json.dumps({"latest": latest}).encode(), "application/json"
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()
