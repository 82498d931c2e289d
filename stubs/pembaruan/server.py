#!/usr/bin/env python3
"""Stand-in for Sedot's update site: the feed pembaruan.json (CORS allowed) over HTTPS on loopback for
the page, with a fresh self-signed certificate, and the installer file over HTTP for the program.
Use: server.py VERSI BERKAS [PORT]   (HTTPS on PORT, default 8443; the file also on PORT+1)"""
import hashlib, http.server, json, os, ssl, subprocess, sys, tempfile, threading

versi, berkas = sys.argv[1], sys.argv[2]
port = int(sys.argv[3]) if len(sys.argv) > 3 else 8443
nama = os.path.basename(berkas)
with open(berkas, "rb") as f:
    isi = f.read()
kabar = json.dumps({"versi": versi, "url": f"http://127.0.0.1:{port + 1}/{nama}",
                    "sha256": hashlib.sha256(isi).hexdigest()}).encode()


class Layan(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        jalur = self.path.split("?")[0]
        badan = kabar if jalur == "/pembaruan.json" else isi if jalur == "/" + nama else None
        if badan is None:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if badan is kabar else "application/octet-stream")
        self.send_header("Content-Length", str(len(badan)))
        self.send_header("Access-Control-Allow-Origin", "*")
        self.end_headers()
        self.wfile.write(badan)


folder = tempfile.mkdtemp()
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=localhost",
                "-keyout", folder + "/kunci.pem", "-out", folder + "/sertifikat.pem"], check=True, capture_output=True)
konteks = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
konteks.load_cert_chain(folder + "/sertifikat.pem", folder + "/kunci.pem")
aman = http.server.ThreadingHTTPServer(("127.0.0.1", port), Layan)
aman.socket = konteks.wrap_socket(aman.socket, server_side=True)
threading.Thread(target=aman.serve_forever, daemon=True).start()
print(f"update-site stand-in: feed on https 127.0.0.1:{port}, installer http://127.0.0.1:{port + 1}/{nama}", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", port + 1), Layan).serve_forever()
