#!/usr/bin/env bash
# Certificate helper for the control-plane STAND-IN (stubs/controlplane), not for any real server.
# Makes a local CA and a localhost certificate signed by it (SAN localhost, 127.0.0.1, ::1), trusts
# the CA system-wide on Debian/Ubuntu (update-ca-certificates, which is what .NET's HttpClient and
# curl read on Linux), and leaves localhost.crt/localhost.key in $CONTROLPLANE_CERT_DIR (default
# ~/.controlplane-standin), where the stand-in picks them up. Safe to run again: existing files are
# kept, the leaf is remade only when missing or expiring within a day, the CA is re-installed only
# when it changed. Needs openssl, and root (or sudo) for the trust step.
set -euo pipefail

dir="${CONTROLPLANE_CERT_DIR:-$HOME/.controlplane-standin}"
anchor=/usr/local/share/ca-certificates/controlplane-standin-ca.crt
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
mkdir -p "$dir"
cd "$dir"

if [ ! -s ca.crt ] || [ ! -s ca.key ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout ca.key -out ca.crt -subj "/CN=control-plane stand-in local CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    rm -f localhost.crt
fi

if [ ! -s localhost.crt ] || [ ! -s localhost.key ] || ! openssl x509 -checkend 86400 -noout -in localhost.crt >/dev/null; then
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout localhost.key -out localhost.csr \
        -subj "/CN=localhost" 2>/dev/null
    printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
        "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" > localhost.ext
    openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 825 \
        -extfile localhost.ext -out localhost.crt 2>/dev/null
    rm -f localhost.csr localhost.ext
fi
chmod 600 ca.key localhost.key

if ! cmp -s ca.crt "$anchor"; then
    $sudo install -m 644 ca.crt "$anchor"
    $sudo update-ca-certificates >/dev/null
fi

echo "control-plane stand-in certificate: $dir/localhost.crt (CA trusted via $anchor)"
