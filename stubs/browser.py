#!/usr/bin/env python3
"""Stand-in for the browser's native-messaging port: starts the host with an origin, frames each
JSON request line read from stdin (4-byte little-endian length, then the JSON) to the host, and
prints each framed answer as one line. It waits for each answer before it sends the next request.
Usage: python3 stubs/browser.py ORIGIN [HOST.exe] < requests.jsonl"""
import os, struct, subprocess, sys

here = os.path.dirname(os.path.abspath(__file__))
exe = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "..", "src", "bin", "Debug", "net48", "BridaZo.Browser.Extension.exe")
host = subprocess.Popen(["mono", exe, sys.argv[1]], stdin=subprocess.PIPE, stdout=subprocess.PIPE, cwd=os.path.dirname(exe))
for line in sys.stdin:
    if not line.strip():
        continue
    data = line.strip().encode()
    host.stdin.write(struct.pack("<I", len(data)) + data)
    host.stdin.flush()
    header = host.stdout.read(4)
    if len(header) < 4:
        break
    print(host.stdout.read(struct.unpack("<I", header)[0]).decode(), flush=True)
host.stdin.close()
host.wait()
