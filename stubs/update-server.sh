#!/usr/bin/env bash
# Starts the stand-in for the maker's product and licence servers (stubs/update-server.py) on this machine:
# maps products.example and licenses.example to 127.0.0.1 in /etc/hosts, makes a test CA and a server
# certificate for both names under $HOME/update-server, makes Mono trust that CA for $HOME (cert-sync --user),
# and serves on port 443 until stopped. Usage: stubs/update-server.sh VERSION FILE-TO-SERVE
set -e
grep -q " products.example" /etc/hosts || echo "127.0.0.1 products.example licenses.example" >> /etc/hosts
dir="$HOME/update-server"
if [ ! -f "$dir/server.pem" ]; then
  mkdir -p "$dir" && cd "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 3650 -subj "/CN=Update Test CA" \
    -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=products.example" 2>/dev/null
  printf 'subjectAltName=DNS:products.example,DNS:licenses.example\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 3650 -out server.pem -extfile server.ext 2>/dev/null
  cert-sync --quiet --user ca.pem
  cd - >/dev/null
fi
exec python3 "$(dirname "$0")/update-server.py" "$1" "$2" "$dir/server.pem" "$dir/server.key"
