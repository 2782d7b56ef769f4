#!/bin/sh
# Stand-in for the PBX: makes the TLS certificate for mobileapp.example that Wx3Server uses to end the device's
# CONNECT tunnels, and adds it to Mono's trust store of the current user (cert-sync --user).
# Usage: make-cert.sh [DIR]   (default: current directory) -> DIR/mobileapp.example.crt, .key, .p12 (password "")
# Then: WX3_CERT=DIR/mobileapp.example.p12 mono Wx3Server.exe PORT   (or pass the .p12 as the third argument)
set -e
dir="${1:-.}"
mkdir -p "$dir"
name="$dir/mobileapp.example"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=mobileapp.example" \
  -addext "subjectAltName=DNS:mobileapp.example" -addext "basicConstraints=critical,CA:TRUE" \
  -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" -addext "extendedKeyUsage=serverAuth" \
  -keyout "$name.key" -out "$name.crt" 2>/dev/null
# Mono reads only the older PKCS#12 algorithms (not the OpenSSL 3 default AES/PBKDF2).
openssl pkcs12 -export -in "$name.crt" -inkey "$name.key" -out "$name.p12" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
# cert-sync names its BTLS copy by the subject's hash, the same for every mobileapp.example certificate: an older one
# under that name would take the new one's file with it when it is removed, so it goes first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$name.crt").0"
cert-sync --user "$name.crt"
echo "$name.p12"
