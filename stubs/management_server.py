#!/usr/bin/env python3
"""Stand-in for the management server that ERPConnector talks to, on 127.0.0.1 over plain http.
    management_server.py --data devices.json [--port 5938 ...] [--clock-shift SECONDS]
                         [--installer stubs/Installer/bin/.../MimeTorSetup.exe]
The data file, read anew for every request, holds:
    {"devices": {"<device_cid>": {"key_cid": "...", "public_key": "<PEM>",
                                  "config": {"proxy": "host:port", "credentials": "user:pass",
                                             "enable-logging": "true"}}},
     "latest_version": "1.0.0", "clock_shift": 0, "clock": true}
Endpoints: orbit/mimetor/register/ (the licence server: always refuses, 404); clock/api/ (its own
clock, shifted by clock_shift seconds; 503 when "clock" is false); and, behind a v4.public PASETO
token that the device's key signed and whose nbf/exp hold on its clock (401 otherwise),
orbit/mimetor/config/<cid>, config_updated/<cid> (records the posted SysInfo in
<data>.posted.jsonl) and latest_version/<cid>. downloads/<file> serves the installer stand-in with
"MIMETOR-VERSION:<latest_version>" appended."""
import argparse, base64, json, os, struct, sys, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.exceptions import InvalidSignature
from cryptography.hazmat.primitives.serialization import load_pem_public_key
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import winhost

parser = argparse.ArgumentParser()
parser.add_argument("--data", required=True)
parser.add_argument("--port", type=int, action="append")
parser.add_argument("--clock-shift", type=float, default=0)
parser.add_argument("--installer")
args = parser.parse_args()


def data():
    with open(args.data) as f:
        return json.load(f)


def clock():
    return time.time() + args.clock_shift + data().get("clock_shift", 0)


def b64url(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def pae(*pieces):
    return struct.pack("<Q", len(pieces)) + b"".join(struct.pack("<Q", len(p)) + p for p in pieces)


def token_valid(header, device):
    """A v4.public token signed by the device's key, its footer naming the device's key cid, and
    the server clock inside its nbf..exp window."""
    try:
        scheme, token = header.split(" ", 1)
        version, purpose, body, footer = token.split(".")
        body, footer = b64url(body), b64url(footer)
        if (scheme, version, purpose) != ("Paseto", "v4", "public") or json.loads(footer)["cid"] != device["key_cid"]:
            return False
        message, signature = body[:-64], body[-64:]
        load_pem_public_key(device["public_key"].encode()).verify(signature, pae(b"v4.public.", message, footer, b""))
        claims = json.loads(message)
        now = clock()
        return datetime.fromisoformat(claims["nbf"]).timestamp() <= now <= datetime.fromisoformat(claims["exp"]).timestamp()
    except (ValueError, KeyError, InvalidSignature) as error:
        print("token refused:", error, flush=True)
        return False


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body="", content_type="text/plain"):
        payload = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    def device(self, prefix):
        """The device the path names, once its token holds; None after answering otherwise."""
        device = data()["devices"].get(self.path[len(prefix):].strip("/"))
        if device is None:
            self.answer(404, "Unknown device")
        elif not token_valid(self.headers.get("Authorization", ""), device):
            self.answer(401, "Unauthorized")
        else:
            return device
        return None

    def do_GET(self):
        if self.path.startswith("/clock/api/"):
            if not data().get("clock", True):
                return self.answer(503, "Clock unavailable")
            now = datetime.fromtimestamp(clock(), timezone.utc)
            return self.answer(200, json.dumps({
                "abbreviation": "UTC", "client_ip": self.client_address[0], "datetime": now.isoformat(),
                "day_of_week": now.isoweekday() % 7, "day_of_year": now.timetuple().tm_yday, "dst": False,
                "dst_from": None, "dst_offset": 0, "dst_until": None, "raw_offset": 0, "timezone": "Etc/UTC",
                "unixtime": int(now.timestamp()), "utc_datetime": now.isoformat(), "utc_offset": "+00:00",
                "week_number": now.isocalendar()[1]}), "application/json")
        if self.path.startswith("/downloads/") and args.installer:
            with open(args.installer, "rb") as f:
                payload = f.read() + ("MIMETOR-VERSION:" + data().get("latest_version", "1.0.0")).encode()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(len(payload)))
            self.end_headers()
            return self.wfile.write(payload)
        if self.path.startswith("/orbit/mimetor/config/"):
            device = self.device("/orbit/mimetor/config/")
            if device:
                self.answer(200, winhost.config_ini(device["config"], stable=True))
        elif self.path.startswith("/orbit/mimetor/latest_version/"):
            if self.device("/orbit/mimetor/latest_version/"):
                self.answer(200, data().get("latest_version", "1.0.0"))
        else:
            # ERPConnector probes each URL with a plain GET: anything but 404 means "reachable".
            self.answer(405, "Method not allowed")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        if self.path.startswith("/orbit/mimetor/register/"):
            self.answer(404, json.dumps({"error": "License not found"}), "application/json")
        elif self.path.startswith("/orbit/mimetor/config_updated/"):
            if self.device("/orbit/mimetor/config_updated/"):
                with lock, open(args.data + ".posted.jsonl", "a") as f:
                    f.write(json.dumps({"device_cid": self.path.rsplit("/", 1)[-1], "sysinfo": json.loads(body)}) + "\n")
                self.answer(200, json.dumps({"status": "recorded"}), "application/json")
        else:
            self.answer(404, "Not found")


lock = threading.Lock()
servers = [ThreadingHTTPServer(("127.0.0.1", port), Handler) for port in args.port or [5938]]
for server in servers[1:]:
    threading.Thread(target=server.serve_forever, daemon=True).start()
print("management server stand-in on ports", [s.server_address[1] for s in servers], flush=True)
servers[0].serve_forever()
