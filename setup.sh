#!/usr/bin/env bash
# Richtet diese Maschine ein, als root: Mono mit WinForms, libgdiplus, Xvfb, und den
# Stand-in fuer updates.example auf 127.0.0.1 mit einem vertrauten Zertifikat.
# Laeuft auch ein zweites Mal.
set -euo pipefail
pakete="mono-devel libmono-system-windows-forms4.0-cil
  ca-certificates-mono libgdiplus xvfb xdotool openssl gcc"
if ! dpkg -s $pakete >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $pakete >/dev/null
fi

grep -q ' updates.example' /etc/hosts || echo '127.0.0.1 updates.example www.updates.example' >> /etc/hosts

zertifikat=/usr/local/share/ca-certificates/updates.example.crt
if [ ! -f $zertifikat ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=updates.example \
    -addext "subjectAltName=DNS:updates.example,DNS:www.updates.example" \
    -keyout /etc/ssl/private/updates.example.key -out $zertifikat 2>/dev/null
  update-ca-certificates >/dev/null
fi
