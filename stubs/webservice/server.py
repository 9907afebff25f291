#!/usr/bin/env python3
# Stand-in for the outside competition web-service server that BrivoVel's CompetitionManager
# calls (identify, ping). Kept small: Python 3 standard library only.
#
# Start:  python3 stubs/webservice/server.py [port]     (listens on 127.0.0.1, port 8090 by default)
# Stop:   Ctrl+C, or kill its process.
#
# POST /identify  (form: identifier, mac, phone_number) -> "ok|<full name>" for an identifier
#                 in participants.json beside this file, otherwise "error|unknown".
# POST /ping      (form: identifier) -> "pong|1" while the session runs, "pong|0" once ended;
#                 "error|unknown" for an identifier it does not know.
#                 Both need a Basic Authorization header (its values are not checked), else 401.
# POST /end       ends the session:     curl -X POST http://127.0.0.1:8090/end
# POST /start     restarts the session: curl -X POST http://127.0.0.1:8090/start
# The session runs when the server starts.
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))

with open(os.path.join(HERE, "participants.json"), encoding="utf-8") as f:
    participants = json.load(f)

session_running = True


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, text, headers=()):
        body = text.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        global session_running
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8"))
        path = self.path.split("?")[0].rstrip("/")

        if path == "/end":
            session_running = False
            self.answer(200, "session ended")
        elif path == "/start":
            session_running = True
            self.answer(200, "session running")
        elif path not in ("/identify", "/ping"):
            self.answer(404, "not found")
        elif not (self.headers.get("Authorization") or "").startswith("Basic "):
            self.answer(401, "unauthorized", [("WWW-Authenticate", 'Basic realm="competition"')])
        elif form.get("identifier", [""])[0] not in participants:
            self.answer(200, "error|unknown")
        elif path == "/identify":
            self.answer(200, "ok|" + participants[form["identifier"][0]])
        else:
            self.answer(200, "pong|%d" % (1 if session_running else 0))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8090
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
