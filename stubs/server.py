#!/usr/bin/env python3
"""Stand-in for the release server, which can't be had here. Serves HTTPS on localhost:
  GET /api/config/   the manifest, computed from the hosted package on every request
  GET /banner.png    a blank placeholder banner
  GET /package.zip   the package, with its Content-Length
package_sha256 is the SHA-256 of the zip, version_hash is read from its
WindowsClient/version_hash.txt, players_online comes from the command line.

Usage: stubs/server.py --package ZIP --cert CRT --key KEY [--port 8443] [--players 42]
"""
import argparse
import hashlib
import http.server
import json
import ssl
import struct
import zipfile
import zlib


def placeholder_png(width=600, height=150):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    row = b"\0" + bytes((10, 24, 14)) * width
    return (b"\x89PNG\r\n\x1a\n"
            + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(row * height))
            + chunk(b"IEND", b""))


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--package", required=True)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--players", type=int, default=42)
    args = parser.parse_args()
    base = f"https://localhost:{args.port}"
    banner = placeholder_png()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/api/config/":
                with open(args.package, "rb") as package:
                    data = package.read()
                with zipfile.ZipFile(args.package) as archive:
                    version = archive.read("WindowsClient/version_hash.txt").decode().strip()
                self.send(json.dumps({
                    "banner": f"{base}/banner.png",
                    "download_url": f"{base}/package.zip",
                    "version_hash": version,
                    "players_online": args.players,
                    "package_sha256": hashlib.sha256(data).hexdigest(),
                }).encode(), "application/json")
            elif self.path == "/banner.png":
                self.send(banner, "image/png")
            elif self.path == "/package.zip":
                with open(args.package, "rb") as package:
                    self.send(package.read(), "application/zip")
            else:
                self.send_error(404)

        def send(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Stand-in release server on {base}/api/config/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
