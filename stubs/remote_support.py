#!/usr/bin/env python3
"""Stand-in for the remote-support portal that REMOTE_SUPPORT_URL names: a plain page on this
machine's 127.0.0.2, ports 443 and 8040 (the program only checks that the port answers, then has the browser
open the address), logging each visit.
    remote_support.py [PORT ...]"""
import sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Portal(BaseHTTPRequestHandler):
    def do_GET(self):
        page = b"<html><body><h1>Remote support</h1><p>Stand-in portal: waiting for a technician.</p></body></html>"
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(page)))
        self.end_headers()
        self.wfile.write(page)


servers = [ThreadingHTTPServer(("127.0.0.2", int(port)), Portal) for port in sys.argv[1:] or ["443", "8040"]]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print("remote-support portal stand-in on ports", [s.server_address[1] for s in servers], flush=True)
servers[0].serve_forever()
