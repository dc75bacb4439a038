#!/usr/bin/env python3
"""Stand-in for the two servers that the program reaches through the proxy named in http_proxy:
- the update server: GET of any URL serves the file under stubs/updates/ at that URL's path, 404 for any other;
- the analytics endpoint: each POST to /collect is appended to LOGFILE as one line of its form fields, answered 200.
Usage: network.py LOGFILE [PORT]; it listens on 127.0.0.1:PORT (8765 by default)."""
import json
import os
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

UPDATES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "updates")


class Handler(BaseHTTPRequestHandler):
    def reply(self, body=b""):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.normpath(urllib.parse.urlsplit(self.path).path).lstrip("/")
        file = os.path.join(UPDATES, path)
        if path.startswith("..") or not os.path.isfile(file):
            return self.send_error(404)
        with open(file, "rb") as f:
            self.reply(f.read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if urllib.parse.urlsplit(self.path).path != "/collect":
            return self.send_error(404)
        with open(sys.argv[1], "a") as log:
            log.write(json.dumps(dict(urllib.parse.parse_qsl(body, keep_blank_values=True))) + "\n")
        self.reply()


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8765), Handler).serve_forever()
