#!/usr/bin/env bash
# Stand-in for a smartcard / USB token, from Debian's softhsm2: makes a SoftHSM configuration and an
# initialised token (label "Test Token", SO PIN 12345678, user PIN as $2, default 1234) under $HOME, and
# beside the program (folder $1) the folder literally named 'C:\Windows\System32\' with a link named
# libsofthsm2.so to one-token.so (stubs/one-token.c: SoftHSM showing its one initialised token), so that
# requests with PKCS11Lib "/libsofthsm2.so" reach the token under Mono.
# The host must run with SOFTHSM2_CONF=$HOME/.config/softhsm2/softhsm2.conf and its folder as working directory.
set -e
conf="$HOME/.config/softhsm2"
rm -rf "$conf/tokens"
mkdir -p "$conf/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\n' "$conf" > "$conf/softhsm2.conf"
export SOFTHSM2_CONF="$conf/softhsm2.conf"
softhsm2-util --init-token --free --label "Test Token" --so-pin 12345678 --pin "${2:-1234}" >/dev/null
mkdir -p "$1/C:\\Windows\\System32\\"
ln -sfn ../one-token.so "$1/C:\\Windows\\System32\\/libsofthsm2.so"
