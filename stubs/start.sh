#!/usr/bin/env bash
# Builds and starts the stand-ins under stubs/ in the background for local runs; none of them is part of
# the product. Pids and logs go to $STUBS_RUN_DIR (default: a folder under the system temp directory).
# Stop them with: kill $(cat "$STUBS_RUN_DIR"/*.pid)
set -euo pipefail
cd "$(dirname "$0")"
RUN_DIR="${STUBS_RUN_DIR:-${TMPDIR:-/tmp}/galralix-stubs}"
mkdir -p "$RUN_DIR"

# start NAME [ARGS...]: stubs/NAME/NAME.csproj, started once it has built; a copy left running is stopped first.
start() {
  local name=$1; shift
  if [[ -f "$RUN_DIR/$name.pid" ]]; then kill "$(cat "$RUN_DIR/$name.pid")" 2>/dev/null || true; fi
  dotnet build "$name/$name.csproj" -nologo -v q >"$RUN_DIR/$name.build.log"
  nohup dotnet "$name/bin/Debug/net10.0/$name.dll" "$@" >"$RUN_DIR/$name.log" 2>&1 &
  echo $! >"$RUN_DIR/$name.pid"
  echo "$name started (pid $!, log $RUN_DIR/$name.log)"
}

# wait_for NAME TEXT: waits up to 60 s for TEXT in the stand-in's log.
wait_for() {
  for _ in $(seq 60); do grep -q "$2" "$RUN_DIR/$1.log" 2>/dev/null && return 0; sleep 1; done
  echo "$1 did not start; see $RUN_DIR/$1.log" >&2; return 1
}

# Microsoft SQL Server (PHC): 127.0.0.1,14333, database PHCDEMO, logins in stubs/PhcSqlServer/appsettings.json.
start PhcSqlServer
wait_for PhcSqlServer "127.0.0.1,"

# Shop (WooCommerce REST v3, WordPress media, monitor plugin, SMTP, supplier site fornecedor.example): https://localhost/ (443)
grep -q 'fornecedor.example' /etc/hosts || echo '127.0.0.1 fornecedor.example' >> /etc/hosts
start ShopServer --ShopServer:CertPath="$RUN_DIR/shop-cert.pem" --ShopServer:Smtp:Folder="$RUN_DIR/mail"
wait_for ShopServer "ShopServer em"
echo "Before starting the service: export SSL_CERT_FILE=$RUN_DIR/shop-cert.pem"
