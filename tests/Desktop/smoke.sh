#!/usr/bin/env bash
# Desktop smoke test: with the service already listening on 127.0.0.1:5208, the window (built for
# net48, run with Mono under Xvfb) must reach it and load /Setup/Welcome, as the WebView2 stand-in
# reports on standard output. Usage: smoke.sh [path to GALRALIX.Connector.Desktop.exe]
set -u
root="$(cd "$(dirname "$0")/../.." && pwd)"
exe="${1:-$root/GALRALIX.Connector.Desktop/bin/Debug/net48/GALRALIX.Connector.Desktop.exe}"
log="$(mktemp)"
setsid xvfb-run -a mono "$exe" >"$log" 2>&1 &
pid=$!
ok=0
for _ in $(seq 90); do
  grep -q 'loaded http://127.0.0.1:5208/Setup/Welcome (200)' "$log" && { ok=1; break; }
  sleep 1
done
kill -- "-$pid" 2>/dev/null
wait "$pid" 2>/dev/null
cat "$log"; rm -f "$log"
if [ "$ok" = 1 ]; then echo "desktop smoke test passed"; else echo "desktop smoke test FAILED"; exit 1; fi
