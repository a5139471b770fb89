#!/usr/bin/env python3
"""Stand-in for the company website's internal API, not the real site: enough of
/api/internal for watchdog to sign in, list missed backups and report them.
State is in memory, loaded from DATA.json (service users and missed backups).
Usage: python3 stubs/website.py DATA.json [PORT]   (127.0.0.1, default port 8080)"""
import json
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

data = json.load(open(sys.argv[1]))
tokens = set()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body=None):
        text = b"" if body is None else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(text)))
        self.end_headers()
        self.wfile.write(text)

    def body(self):
        return json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))

    def signed_in(self):
        if self.path != "/api/internal/backup/missed":
            self.reply(404)
        elif self.headers.get("X-Auth-Token") not in tokens:
            self.reply(401)
        else:
            return True

    def do_POST(self):
        login = self.body()
        if self.path != "/api/internal/auth/appuser":
            return self.reply(404)
        if (login.get("Username"), login.get("Password")) not in data["users"].items():
            return self.reply(401)
        token = secrets.token_hex(16)
        tokens.add(token)
        self.reply(200, {"AuthToken": token})

    def do_GET(self):
        if self.signed_in():
            self.reply(200, data["missed"])

    def do_PUT(self):
        backup = self.body()
        if self.signed_in():
            if backup not in data["missed"]:
                return self.reply(404)
            data["missed"].remove(backup)
            print("Reported missed backup: config {BackupConfigurationId}, account {AccountId}, "
                  "{ScheduledTime}".format(**backup), flush=True)
            self.reply(200)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8080), Handler).serve_forever()
