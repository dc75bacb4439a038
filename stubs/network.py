#!/usr/bin/env python3
"""Stand-in for the two servers that the program reaches through the proxy named in http_proxy:
- the update server: GET of any URL serves the file under stubs/updates/ at that URL's path, 404 for any other;
  a CONNECT (for an https URL) is answered over TLS with the certificate and key in stubs/build/network.pem;
- the analytics endpoint: each POST to /collect is appended to LOGFILE as one line of its form fields, answered 200.
Usage: network.py LOGFILE [PORT]; it listens on 127.0.0.1:PORT (8765 by default)."""
import json
import os
import ssl
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

UPDATES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "updates")
TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
TLS.load_cert_chain(os.path.join(os.path.dirname(UPDATES), "build", "network.pem"))


class Handler(BaseHTTPRequestHandler):
    def reply(self, body=b""):
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb", 0)
        self.close_connection = False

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
