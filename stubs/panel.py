#!/usr/bin/env python3
"""Stand-in for the user's web panel: the agent API that BrireRex pairs, syncs and disconnects with.

Usage: python3 stubs/panel.py PORT FOLDER
Serves HTTPS on 127.0.0.1:PORT with the localhost certificate that setup.sh makes, prints a
one-time pairing code at start and answers a fresh one to GET /, and saves each upload in FOLDER.
"""
import http.server, json, os, secrets, ssl, sys, time

CERT, KEY = "/usr/local/share/ca-certificates/brirerex-panel.crt", "/etc/ssl/private/brirerex-panel.key"
codes, tokens = set(), {}


def new_code():
    code = secrets.token_hex(16)
    codes.add(code)
    return code


class Panel(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer(200, {"code": new_code()})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        token = self.headers.get("Authorization", "").removeprefix("Bearer ")
        if self.path == "/api/agent/pair":
            if body.get("claimCode") not in codes:
                return self.answer(400, {"error": "This pairing code is not valid or was already used."})
            codes.remove(body["claimCode"])
            device, token = secrets.token_hex(8), secrets.token_urlsafe(32)
            tokens[token] = device
            return self.answer(200, {"deviceId": device, "token": token})
        if token not in tokens:
            return self.answer(401, {"error": "This device is not paired or its access was revoked."})
        if self.path == "/api/agent/snapshot":
            with open(os.path.join(sys.argv[2], f"{tokens[token]}-{time.time_ns()}.json"), "w") as f:
                json.dump(body, f)
            return self.answer(200, {})
        if self.path == "/api/agent/unpair":
            del tokens[token]
            return self.answer(200, {})
        self.answer(404, {"error": "Not found."})


if __name__ == "__main__":
    os.makedirs(sys.argv[2], exist_ok=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Panel)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Panel on https://localhost:{sys.argv[1]} pairing code: {new_code()}", flush=True)
    server.serve_forever()
