#!/usr/bin/env python3
"""Stand-in for the vendor's update server that the launcher asks for the latest version.

Usage: update_server.py PORT VERSION
Bound to 127.0.0.1:PORT, it answers GET /api/app/latest-version with {"version": VERSION} and
GET /download with a small page; anything else is 404."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PORT, VERSION = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/app/latest-version":
            self.reply(200, "application/json", json.dumps({"version": VERSION}))
        elif self.path == "/download":
            self.reply(200, "text/html", f"<html><body><h1>PanicMode {VERSION}</h1><p>Download page.</p></body></html>")
        else:
            self.reply(404, "text/plain", "Not found")

    def reply(self, status, content_type, body):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
