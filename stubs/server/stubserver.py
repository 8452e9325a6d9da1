#!/usr/bin/env python3
# Stand-in for the vendor's HTTPS servers (shared/NOTES.md item 5): the app-config, catalog and
# download hosts (serves a folder of files for every host name) and the Renvovik telemetry host
# (records GET /Action/LogEvent and POST /Action/UploadFile, see MiviRex/RenvovikLogger.cs).
# Telemetry is recorded as one JSON object per line in STATE/telemetry.log. While a file
# STATE/refuse exists, telemetry is answered with the status it contains (503 when empty); while
# STATE/slow exists, packages (/Downloads/...) are sent at the bytes per second it contains (1024
# when empty).
import argparse
import functools
import http.server
import json
import os
import re
import ssl
import threading
import time
import urllib.parse

TELEMETRY_PATHS = ("/Action/LogEvent", "/Action/UploadFile")
record_lock = threading.Lock()


class Handler(http.server.SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        if self.path.split("?")[0] == TELEMETRY_PATHS[0]:
            self.telemetry(None)
        else:
            super().do_GET()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path.split("?")[0] == TELEMETRY_PATHS[1]:
            self.telemetry(upload_in(body, self.headers.get("Content-Type", "")))
        else:
            self.send_error(404)

    def telemetry(self, upload):
        path, _, query = self.path.partition("?")
        status = state_number(self.server.state, "refuse", 503) or 200
        entry = {
            "time": time.strftime("%Y-%m-%dT%H:%M:%S"),
            "status": status,
            "method": self.command,
            "host": self.headers.get("Host", ""),
            "path": path,
            "query": dict(urllib.parse.parse_qsl(query, keep_blank_values=True)),
            "headers": {k: v for k, v in self.headers.items() if k.lower().startswith("x-torritix-")},
        }
        if upload is not None:
            entry["upload"] = upload
        with record_lock, open(os.path.join(self.server.state, "telemetry.log"), "a") as f:
            f.write(json.dumps(entry) + "\n")
        self.send_response(status)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def copyfile(self, source, outputfile):
        rate = state_number(self.server.state, "slow", 1024)
        if rate is None or not self.path.startswith("/Downloads/"):
            return super().copyfile(source, outputfile)
        while chunk := source.read(max(1, rate // 10)):
            outputfile.write(chunk)
            outputfile.flush()
            time.sleep(0.1)


def state_number(state, name, default):
    """The number in the file STATE/name (default when empty), None while it does not exist."""
    try:
        with open(os.path.join(state, name)) as f:
            return int(f.read().strip() or default)
    except FileNotFoundError:
        return None


def upload_in(body, content_type):
    """Name and size of the file part of a multipart body as CreateRenvovikPostRequest writes it."""
    boundary = re.search(r"boundary=([^;\s]+)", content_type)
    if boundary is None:
        return {"name": None, "size": len(body)}
    for part in body.split(b"--" + boundary.group(1).encode())[1:]:
        head, sep, data = part.partition(b"\r\n\r\n")
        name = re.search(rb'filename="([^"]*)"', head)
        if sep and name:
            if data.endswith(b"\r\n"):
                data = data[:-2]
            return {"name": name.group(1).decode("utf-8", "replace"), "size": len(data)}
    return {"name": None, "size": 0}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("site", help="folder served for every host name")
    parser.add_argument("--state", default="/var/lib/prisarix-stub", help="folder of telemetry.log and refuse")
    parser.add_argument("--certs", default="/var/lib/prisarix-stub", help="folder of server.crt and server.key (stubs/setup.sh)")
    parser.add_argument("--port", type=int, default=443)
    args = parser.parse_args()

    os.makedirs(args.state, exist_ok=True)
    handler = functools.partial(Handler, directory=os.path.abspath(args.site))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    server.state = args.state
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(args.certs, "server.crt"), os.path.join(args.certs, "server.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
