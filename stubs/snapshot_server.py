# Stand-in for the Chromium snapshot servers (the LAST_CHANGE page and the snapshot download).
# Usage: python3 stubs/snapshot_server.py PORT FOLDER
# FOLDER holds one subfolder per revision, each holding what that snapshot's zip holds.
import http.server, io, os, sys, zipfile

port, folder = int(sys.argv[1]), sys.argv[2]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        latest = str(max(int(name) for name in os.listdir(folder) if name.isdigit()))
        if path.endswith("LAST_CHANGE"):
            body = latest.encode()
        elif path.startswith("/dl/"):
            buffer = io.BytesIO()
            root = os.path.join(folder, latest)
            with zipfile.ZipFile(buffer, "w") as archive:
                for directory, _, files in os.walk(root):
                    for name in files:
                        full = os.path.join(directory, name)
                        archive.write(full, os.path.relpath(full, root))
            body = buffer.getvalue()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", port), Handler).serve_forever()
