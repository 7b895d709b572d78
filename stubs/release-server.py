#!/usr/bin/env python3
"""Stand-in for the release service, which cannot be reached here.

An HTTP proxy on 127.0.0.1 that answers a CONNECT to the release service or to the asset hosts with
TLS, under a certificate signed by its own CA (made on first use and trusted for the current user's
Mono with cert-sync --user). Inside, it serves the latest release's details and a package zip built
from --folder. Without --folder the release paths answer 404. Other hosts are refused.

    release-server.py --port N [--version V --folder DIR]
"""
import argparse, hashlib, http.server, io, json, os, socketserver, ssl, subprocess, tempfile, zipfile
from xml.sax.saxutils import quoteattr

HOSTS = ("license-manager.sydetec.example", "release-assets.githubusercontent.com", "objects.githubusercontent.com")
DOWNLOAD_PATH = "/sydetec/polystuff/package.zip"


def openssl(*args):
    subprocess.run(("openssl",) + args, check=True, capture_output=True)


def certificates():
    """The CA, made and trusted once, and a fresh server certificate for HOSTS signed by it."""
    ca_dir = os.path.join(os.path.expanduser("~"), ".config", "brabevel-release-stand-in")
    ca_key, ca_pem = os.path.join(ca_dir, "ca.key"), os.path.join(ca_dir, "ca.pem")
    if not os.path.exists(ca_pem):
        os.makedirs(ca_dir, exist_ok=True)
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-keyout", ca_key,
                "-out", ca_pem, "-subj", "/CN=Release stand-in CA")
        subprocess.run(["cert-sync", "--user", ca_pem], check=True, capture_output=True)
    work = tempfile.mkdtemp()
    key, csr, pem, ext = (os.path.join(work, name) for name in ("host.key", "host.csr", "host.pem", "host.ext"))
    with open(ext, "w") as f:
        f.write("subjectAltName=" + ",".join("DNS:" + host for host in HOSTS) + "\nextendedKeyUsage=serverAuth\n")
    openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", csr, "-subj", "/CN=" + HOSTS[0])
    openssl("x509", "-req", "-in", csr, "-CA", ca_pem, "-CAkey", ca_key, "-CAcreateserial",
            "-CAserial", os.path.join(work, "ca.srl"), "-days", "30", "-extfile", ext, "-out", pem)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem, key)
    return context


def build_package(folder, version):
    """A zip of package/Sydetec.build.xml, listing every file of folder, and package/<each file>."""
    files = sorted(os.path.relpath(os.path.join(top, name), folder).replace(os.sep, "/")
                   for top, _, names in os.walk(folder) for name in names)
    manifest = '<?xml version="1.0" encoding="utf-8"?>\n<SydetecBuild version=%s>\n' % quoteattr(version)
    for path in files:
        with open(os.path.join(folder, path), "rb") as f:
            data = f.read()
        manifest += '  <File path=%s size="%d" sha256="%s"/>\n' % (quoteattr(path), len(data), hashlib.sha256(data).hexdigest())
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("package/Sydetec.build.xml", manifest + "</SydetecBuild>\n")
        for path in files:
            archive.write(os.path.join(folder, path), "package/" + path)
    return buffer.getvalue()


class Release(http.server.BaseHTTPRequestHandler):
    """The requests inside the TLS tunnel."""

    def do_GET(self):
        package = self.server.package
        if package is None:
            return self.answer(404, b"No release", "text/plain")
        if self.path in ("/api/releases/latest", "/api/releases/download"):
            info = {"version": self.server.version, "sha256": hashlib.sha256(package).hexdigest(), "size": len(package),
                    "asset_id": 1, "download_url": "https://" + HOSTS[1] + DOWNLOAD_PATH}
            return self.answer(200, json.dumps(info).encode(), "application/json")
        if self.path == DOWNLOAD_PATH:
            return self.answer(200, package, "application/zip")
        self.answer(404, b"Not found", "text/plain")

    def answer(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path.rsplit(":", 1) not in [[host, "443"] for host in HOSTS]:
            return self.send_error(403, "Host refused")
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tunnel = self.server.context.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        Release(tunnel, self.client_address, self.server)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--version", default="2.1.0.0")
    parser.add_argument("--folder")
    options = parser.parse_args()
    context = certificates()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", options.port), Proxy)
    server.daemon_threads = True
    server.context = context
    server.version = options.version
    server.package = build_package(options.folder, options.version) if options.folder else None
    print("release stand-in on 127.0.0.1:%d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
