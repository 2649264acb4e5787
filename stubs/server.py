# Stand-in for the game's release server, not the server itself: serves one build over HTTPS on
# localhost, with the release list /updates/windows-x64.txt signed for real by the given RSA key.
# Usage: server.py PORT BUILD.exe SIGNING-KEY.pem TLS-CERT.pem TLS-KEY.pem
import base64, hashlib, http.server, ssl, struct, subprocess, sys

port, build, key, cert, tls_key = sys.argv[1:6]
data = open(build, "rb").read()
# The product version stands in the build's VS_FIXEDFILEINFO, after its signature 0xFEEF04BD.
high, low = struct.unpack_from("<II", data, data.find(struct.pack("<I", 0xFEEF04BD)) + 16)
version = "%d.%d.%d" % (high >> 16, high & 0xFFFF, low >> 16)
line = "ADR1|windows-x64|%s|%d|%s" % (version, len(data), hashlib.sha256(data).hexdigest())
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=line.encode(), capture_output=True, check=True).stdout
files = {"/updates/windows-x64.txt": line.encode() + b"\n" + base64.b64encode(signature),
         "/updates/ArcaneDraftRoyale-%s.exe" % version: data}

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = files.get(self.path)
        self.send_response(200 if body else 404)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")

server = http.server.ThreadingHTTPServer(("localhost", int(port)), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, tls_key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("serving", line, flush=True)
server.serve_forever()
