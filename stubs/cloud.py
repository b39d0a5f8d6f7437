#!/usr/bin/env python3
"""Plain stand-in for the cloud server: serves FOLDER on 127.0.0.1:PORT.

GET /clients/{id}/requests answers the JSON array queued in FOLDER/clients/{id}/requests and
empties that queue, so each request runs once; any other GET serves the file (update archives).
Usage: cloud.py PORT FOLDER
"""
import functools
import http.server
import os
import re
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if not re.fullmatch(r"/clients/[^/]+/requests", self.path):
            return super().do_GET()
        queue = os.path.join(self.directory, self.path.lstrip("/"))
        body = b"[]"
        if os.path.exists(queue):
            with open(queue, "rb") as f:
                body = f.read().strip() or b"[]"
            with open(queue, "wb") as f:
                f.write(b"[]")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    handler = functools.partial(Handler, directory=folder)
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
