#!/usr/bin/env bash
# Stands in for the update server here: vendor.example (the manifest) and downloads.example
# (the zip) on 127.0.0.1:443, over https with a certificate from a local CA that this machine
# (and Mono, through ca-certificates-mono) is made to trust. Serves a manifest that announces
# VERSION, with notes, and a zip of the built HostbarWin.exe at ZIP_URL. Run as root; needs
# a build in build/HostbarWin (stubs/run-here.sh makes it).
#   stubs/update-server.sh VERSION [ZIP_URL]
set -euo pipefail
cd "$(dirname "$0")/.."
version=$1
zip_url=${2:-https://downloads.example/hostbar/HostbarWin-$version.zip}
dir=${TMPDIR:-/tmp}/hostbar-update-server
mkdir -p "$dir/site/hostbar"

if [ ! -f "$dir/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Hostbar stand-in CA" \
    -keyout "$dir/ca.key" -out "$dir/ca.crt"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=vendor.example" \
    -keyout "$dir/server.key" -out "$dir/server.csr"
  printf 'subjectAltName=DNS:vendor.example,DNS:downloads.example\n' > "$dir/san.ext"
  openssl x509 -req -in "$dir/server.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
    -days 30 -extfile "$dir/san.ext" -out "$dir/server.crt"
  cat "$dir/server.crt" "$dir/server.key" > "$dir/server.pem"
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/hostbar-stand-in-ca.crt
  update-ca-certificates
fi
grep -q 'vendor.example' /etc/hosts || echo '127.0.0.1 vendor.example downloads.example' >> /etc/hosts

cat > "$dir/site/hostbar/appcast.json" <<JSON
{"version": "$version", "notes": "Hostbar $version from the stand-in update server.",
 "windows": {"version": "$version", "url": "$zip_url"}}
JSON
(cd build/HostbarWin && python3 -m zipfile -c "$dir/site/hostbar/HostbarWin-$version.zip" HostbarWin.exe)
exec python3 stubs/server.py updates "$dir/site" "$dir/server.pem"
