#!/usr/bin/env bash
# Stand-in for a Windows user's certificate store holding a CA-issued certificate and its key:
# puts a user's PFX (certificate and key), its CA certificate and the CA's CRL into Mono's CurrentUser
# stores the way the host finds them. Mono keeps the default CurrentUser store (MY) and StoreName.My
# (My) in two folders; one is made a link to the other, as on Windows they are one store.
# Usage: stubs/user-store.sh USER.pfx PFX-PASSWORD CA.pem CA-CRL.der   (acts on $HOME)
set -e
certs="$HOME/.config/.mono/certs"
mkdir -p "$certs/My"
[ -e "$certs/MY" ] || ln -s My "$certs/MY"
certmgr -add -crl CA "$4" >/dev/null
cert-sync --quiet --user "$3"
certmgr -importKey -c -p "$2" My "$1" >/dev/null
openssl pkcs12 -in "$1" -passin "pass:$2" -nokeys -clcerts -legacy | openssl x509 -outform DER -out "$1.cer"
certmgr -add -c My "$1.cer" >/dev/null
