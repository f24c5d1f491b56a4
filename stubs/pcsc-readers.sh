#!/usr/bin/env bash
# Stand-in for PC/SC readers with a smartcard, from Debian's packages: starts pcscd, whose vpcd driver
# (vsmartcard-vpcd) gives two virtual readers, and a virtual ISO 7816 card (vsmartcard-vpicc) in the first.
# Debian's vicc looks for its library and for pycryptodome under other names than they are installed
# with, so both are put on its PYTHONPATH.
set -e
pgrep -x pcscd >/dev/null || pcscd >/dev/null 2>&1
for i in $(seq 20); do [ -S /run/pcscd/pcscd.comm ] && break; sleep 0.5; done
shim=$(mktemp -d)
ln -s /usr/lib/python3/dist-packages/Cryptodome "$shim/Crypto"
PYTHONPATH=/usr/lib/python3/site-packages/virtualsmartcard:$shim setsid /usr/bin/python3 /usr/bin/vicc -t iso7816 >/dev/null 2>&1 &
sleep 2
