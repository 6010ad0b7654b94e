"""Stand-in for the aircraft-reference web API that the feeder asks for aircraft limits.

python3 stubs/glider-reference/server.py [PORT]   (default 8089, bound to 127.0.0.1)

GET /api/GetGliderReference.php?type=... looks the type up, ignoring case, among the "types" of the
gliders in catalog.json beside this file and answers "matched" with that glider, or "unknown".
A request without a type gets 400.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path
from urllib.parse import parse_qs, urlparse

CATALOG = json.loads((Path(__file__).parent / "catalog.json").read_text(encoding="utf-8"))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/api/GetGliderReference.php":
            return self.answer(404, {"ok": False, "error": "Not found."})
        kind = parse_qs(url.query).get("type", [""])[0].strip().casefold()
        if not kind:
            return self.answer(400, {"ok": False, "error": "A type is required."})
        glider = next((g for g in CATALOG if kind in (t.casefold() for t in g["types"])), None)
        body = {"ok": True, "schemaVersion": 1, "status": "matched" if glider else "unknown"}
        if glider:
            body["glider"] = glider
        self.answer(200, body)

    def answer(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        if status == 200:
            self.send_header("Cache-Control", "max-age=300")
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
    print(f"Glider reference stand-in on http://127.0.0.1:{port}/api/GetGliderReference.php", flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
