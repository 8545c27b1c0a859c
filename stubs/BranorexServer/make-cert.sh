#!/usr/bin/env bash
# Makes a CA and a localhost certificate for the BRANOREX stand-in's wss endpoint into certs/
# (git-ignored) and trusts the CA for Mono, so the plug-in's certificate check passes.
# The CA gets a name of its own each time: Mono picks an issuer by name.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/certs"
mkdir -p "$dir" && cd "$dir"
if [ ! -f localhost.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=BRANOREX stand-in CA $(date +%s)-$RANDOM" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout localhost.key -out localhost.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > localhost.ext
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile localhost.ext -out localhost.crt 2>/dev/null
  # Mono reads only PBE-SHA1-3DES protected PFX files.
  openssl pkcs12 -export -inkey localhost.key -in localhost.crt -certfile ca.crt -passout pass:branorex \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out localhost.pfx
fi
cert-sync --user ca.crt >/dev/null
echo "$dir/localhost.pfx (password: branorex)"
