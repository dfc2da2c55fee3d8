#!/usr/bin/env python3
# Stand-in for the push-notification server: takes each POSTed JSON message on
# http://localhost:5055/push (the Push:Url setting), prints its body and answers success.
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Receiver(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.read_body().decode()
        print(f"push {self.path}: {body}", flush=True)
        reply = json.dumps({"success": True}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    # The body as sent: sized by Content-Length, or in chunks (Transfer-Encoding: chunked).
    def read_body(self):
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline().strip():
            pass
        return body


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5055
    HTTPServer(("localhost", port), Receiver).serve_forever()
