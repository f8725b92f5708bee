#!/usr/bin/env python3
"""Stand-in for the 统一授权中台 licence server, which can't be had here.

It listens on 127.0.0.1 (port 8088, or the first argument) and answers every request to
activate.php, verify.php and check_update.php the way the real server answers a licence code it
does not know: {"ok": false, "message": "not_found"}. It never grants a licence.
zenvirix_auth_config.json beside the program points ApiBase at it.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({"ok": False, "status": "error", "message": "not_found"}).encode("utf-8")


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    do_GET = do_POST


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8088
    ThreadingHTTPServer(("127.0.0.1", port), RefusingHandler).serve_forever()
