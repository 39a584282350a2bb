#!/usr/bin/env bash
# Stand-in for the update server updates.example, which these machines cannot reach. It makes this
# machine answer for that name over HTTPS (a certificate for it made here and trusted, a hosts line
# to 127.0.0.1) and serves FOLDER under /ver/diskspaceanalyzer/, so latest.json and
# DiskSpaceAnalyzer-<version>.exe come from there. Needs root; runs until it is stopped.
# Usage: bash stubs/update-server.sh FOLDER
set -euo pipefail
site=$(cd "$1" && pwd)
state=/var/tmp/updates-example
mkdir -p "$state/www/ver"
ln -sfn "$site" "$state/www/ver/diskspaceanalyzer"
if [ ! -f "$state/key.pem" ] || ! cmp -s "$state/cert.pem" /usr/local/share/ca-certificates/updates-example.crt; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
    -addext subjectAltName=DNS:updates.example -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
  cp "$state/cert.pem" /usr/local/share/ca-certificates/updates-example.crt
  update-ca-certificates >/dev/null 2>&1
fi
grep -q ' updates.example$' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
cd "$state/www"
exec python3 -c '
import http.server, ssl, sys
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), http.server.SimpleHTTPRequestHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1] + "/cert.pem", sys.argv[1] + "/key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
' "$state"
