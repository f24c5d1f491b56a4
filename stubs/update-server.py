#!/usr/bin/env python3
"""Stand-in for the maker's product and licence servers (products.example, licenses.example), over HTTPS.
The licence API always refuses: the licence check stays in force. The version API answers the version and
product link that the server is started with, and the server serves the file that the link names.
Each request is printed as one line on standard output.
Usage: update-server.py VERSION FILE CERT KEY [PORT]"""
import http.server, json, os, ssl, sys

version, served_file, cert, key = sys.argv[1:5]
port = int(sys.argv[5]) if len(sys.argv) > 5 else 443
link = "https://products.example/download/" + os.path.basename(served_file)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        print(self.headers.get("Host"), self.path, flush=True)
        if self.path.startswith("/api/LicenseV3/GetLicenseForWebsite"):
            self.answer(403, b"No licence for this website.")
        elif self.path.startswith("/api/productversion"):
            details = {"ProductName": "BridaZo.Browser.Extension.Win.NET", "ProductLink": link, "Type": "autoupdate", "Version": version}
            self.answer(200, json.dumps({"Status_cd": "1", "Data": json.dumps(details)}).encode(), "application/json")
        elif self.path == "/download/" + os.path.basename(served_file):
            with open(served_file, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, b"Not found")

    def answer(self, status, body, content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
