#!/usr/bin/env python3
"""Stand-in for the MimeTor filtering service's side of the pipes. Mono opens the named pipes
PipeToMimeTorServer (client -> service) and PipeFromMimeTorServer (service -> client) as Unix
sockets at <temp folder>/CoreFxPipe_<name>; this serves both, logs every line the client sends,
answers CHECK_CENTRIFUGO with its own state and sends the messages it is told to:
    filter_service.py serve                          (sc.exe start runs this)
    filter_service.py send NAME [MOD1 [MOD2 [MOD3]]]  e.g. send NOTIFICATION "Hello"
    filter_service.py send --raw 'any line'           a line as it is, JSON or not
Each message goes out as one PipeData JSON line: {"message": <number>, "clientId": "",
"modifier1": ..., "modifier2": ..., "modifier3": ...}."""
import json, os, socket, sys, tempfile, threading
from datetime import datetime, timezone

# PipeMessage's values in order: the number goes on the wire.
MESSAGES = ["UPDATE_CONFIG", "NETWORK_RECONNECTED", "OPEN_TERMS_AND_CONDITIONS", "SHOW_BLOCK_MESSAGE",
            "CENTRIFUGO_DISCONNECTED", "CENTRIFUGO_CONNECTED", "USER_LOGON", "CLOSE_GUI", "CHECK_CENTRIFUGO",
            "HIGHWAY_REQUEST", "HIGHWAY_RESPONSE", "NOTIFICATION", "CONNECT_NOTIFICATION",
            "STICKY_NOTIFICATION", "UNDEFINED"]
TEMP = tempfile.gettempdir()
CONTROL = os.path.join(TEMP, "mimetor-service-control")


def log(text):
    print(f"{datetime.now(timezone.utc).isoformat()} {text}", flush=True)


def pipe_data(name, *modifiers):
    modifiers = list(modifiers) + [""] * (3 - len(modifiers))
    return json.dumps({"message": MESSAGES.index(name), "clientId": "", "modifier1": modifiers[0],
                       "modifier2": modifiers[1], "modifier3": modifiers[2]})


def listen(path):
    if os.path.exists(path):
        os.unlink(path)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(path)
    server.listen()
    return server


class Service:
    def __init__(self):
        self.state = "CENTRIFUGO_CONNECTED"
        self.client = None  # the client's end of PipeFromMimeTorServer
        self.lock = threading.Lock()

    def send(self, line):
        """Writes one line to the connected client; False when none is connected."""
        with self.lock:
            if self.client is None:
                log(f"not sent, no client: {line}")
                return False
            try:
                self.client.sendall(line.encode() + b"\n")
                log(f"sent: {line}")
                return True
            except OSError as error:
                log(f"not sent, {error}: {line}")
                self.client = None
                return False

    def read_client(self, connection):
        """Logs the lines of one PipeToMimeTorServer session and answers CHECK_CENTRIFUGO."""
        with connection, connection.makefile("r") as lines:
            for line in lines:
                log(f"received: {line.strip()}")
                try:
                    message = json.loads(line)["message"]
                except (ValueError, KeyError, TypeError):
                    continue
                if message == MESSAGES.index("CHECK_CENTRIFUGO"):
                    self.send(pipe_data(self.state))
        log("client closed PipeToMimeTorServer")

    def accept_to_server(self):
        server = listen(os.path.join(TEMP, "CoreFxPipe_PipeToMimeTorServer"))
        while True:
            connection, _ = server.accept()
            log("client connected to PipeToMimeTorServer")
            threading.Thread(target=self.read_client, args=(connection,), daemon=True).start()

    def accept_from_server(self):
        server = listen(os.path.join(TEMP, "CoreFxPipe_PipeFromMimeTorServer"))
        while True:
            connection, _ = server.accept()
            log("client connected to PipeFromMimeTorServer")
            with self.lock:
                self.client = connection

    def accept_commands(self):
        """One command per connection: a line to send; the answer says whether it went out."""
        server = listen(CONTROL)
        while True:
            connection, _ = server.accept()
            with connection:
                line = connection.makefile("r").readline().rstrip("\n")
                try:
                    message = MESSAGES[json.loads(line)["message"]]
                    if message in ("CENTRIFUGO_CONNECTED", "CENTRIFUGO_DISCONNECTED"):
                        self.state = message
                except (ValueError, KeyError, TypeError, IndexError):
                    pass
                connection.sendall(b"sent\n" if self.send(line) else b"no client connected\n")


def serve():
    service = Service()
    threading.Thread(target=service.accept_to_server, daemon=True).start()
    threading.Thread(target=service.accept_from_server, daemon=True).start()
    log("filtering service stand-in running")
    service.accept_commands()


def send(args):
    line = args[1] if args[0] == "--raw" else pipe_data(args[0], *args[1:4])
    with socket.socket(socket.AF_UNIX, socket.SOCK_STREAM) as control:
        control.connect(CONTROL)
        control.sendall(line.encode() + b"\n")
        print(control.makefile("r").readline().strip())


if __name__ == "__main__":
    if sys.argv[1:2] == ["serve"]:
        serve()
    elif sys.argv[1:2] == ["send"] and len(sys.argv) > 2:
        send(sys.argv[2:])
    else:
        sys.exit(__doc__)
