#!/bin/bash
# Sets up the stand-ins on this machine (Debian, as root), idempotently: the Debian packages the
# program, its tests and the stand-ins need; host lines pointing the clan server's names at
# 127.0.0.1; a local CA and a certificate for those names, trusted by the machine and by Mono;
# libuser32.so (the mouse) and GiftScreen.exe (the game's gift screen); and the stand-in server
# (server.py) on ports 443 and 80, started unless it already answers.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
names="chest-tracker.example api.chest-tracker.example api.chests.example new.guildportal.example clients3.google.com"

packages="mono-complete ca-certificates-mono xvfb tesseract-ocr tesseract-ocr-rus tesseract-ocr-eng gcc libx11-dev libxtst-dev openssl python3 curl"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

grep -q "chest-tracker.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts

pki=/var/lib/chest-stub
if [ ! -f "$pki/server.crt" ]; then
    mkdir -p "$pki"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Chest stub CA" \
        -keyout "$pki/ca.key" -out "$pki/ca.crt" -addext "basicConstraints=critical,CA:TRUE" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=chest-tracker.example" \
        -keyout "$pki/server.key" -out "$pki/server.csr" 2>/dev/null
    printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$(echo $names | sed 's/[^ ]*/DNS:&/g; s/ /,/g')" > "$pki/ext.cnf"
    openssl x509 -req -in "$pki/server.csr" -CA "$pki/ca.crt" -CAkey "$pki/ca.key" -CAcreateserial \
        -days 3650 -extfile "$pki/ext.cnf" -out "$pki/server.crt" 2>/dev/null
fi
if ! cmp -s "$pki/ca.crt" /usr/local/share/ca-certificates/chest-stub-ca.crt; then
    cp "$pki/ca.crt" /usr/local/share/ca-certificates/chest-stub-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi

[ "$here/user32/libuser32.so" -nt "$here/user32/user32.c" ] ||
    gcc -shared -fPIC -o "$here/user32/libuser32.so" "$here/user32/user32.c" -lX11 -lXtst
[ "$here/game/GiftScreen.exe" -nt "$here/game/GiftScreen.cs" ] ||
    mcs -r:System.Windows.Forms -r:System.Drawing -out:"$here/game/GiftScreen.exe" "$here/game/GiftScreen.cs" >/dev/null

if ! curl -s -o /dev/null --max-time 2 http://127.0.0.1/generate_204; then
    setsid nohup python3 "$here/server.py" "$pki/server.crt" "$pki/server.key" \
        </dev/null >/tmp/chest-stub-server.log 2>&1 &
    for i in $(seq 50); do curl -s -o /dev/null --max-time 1 http://127.0.0.1/generate_204 && break; sleep 0.2; done
fi
