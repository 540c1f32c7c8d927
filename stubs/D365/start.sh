#!/usr/bin/env bash
# Starts the D365 F&O stand-in (d365_server.py) in the background on https://localhost:$D365_PORT (8443 unless set),
# with a self-signed certificate for localhost that this machine (and Mono) trusts; a running one is stopped first.
# Usage: start.sh [RECORDS.json]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${D365_PORT:-8443}
run=$here/.run
mkdir -p "$run"
if [ ! -f "$run/cert.pem" ]; then # a subject of its own, so that Mono never takes an earlier one's place
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/OU=D365 stand-in $(date +%s%N)" -addext subjectAltName=DNS:localhost \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/d365-stand-in.crt
if ! cmp -s "$run/cert.pem" "$trusted"; then
  cp "$run/cert.pem" "$trusted"
  update-ca-certificates >/dev/null
fi
if [ -f "$run/pid" ] && kill "$(cat "$run/pid")" 2>/dev/null; then
  while kill -0 "$(cat "$run/pid")" 2>/dev/null; do sleep 0.1; done
fi
python3 "$here/d365_server.py" "$port" "$run/cert.pem" "$run/key.pem" "$@" >"$run/log" 2>&1 &
echo $! > "$run/pid"
for _ in $(seq 50); do
  if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then echo "D365 F&O stand-in on https://localhost:$port"; exit 0; fi
  sleep 0.2
done
echo "The D365 F&O stand-in did not start; see $run/log" >&2
exit 1
