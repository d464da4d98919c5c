#!/usr/bin/env bash
# Starts a throwaway PostgreSQL cluster with the local schema and the company-server stand-in,
# both on free loopback ports, hands them on as RALDANEX_DB and RALDANEX_SERVER, runs the
# command given (by default the tests) and stops both on exit.
# Usage: bash tests/run.sh [command ...]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
as_pg=()
if [ "$(id -u)" = 0 ]; then
    chown postgres "$tmp"
    as_pg=(runuser -u postgres --)
fi
server_pid=
cleanup() {
    [ -n "$server_pid" ] && kill "$server_pid" 2>/dev/null
    [ -f "$tmp/pg/postmaster.pid" ] && "${as_pg[@]}" "$pgbin/pg_ctl" -D "$tmp/pg" -m fast stop >/dev/null
    rm -rf "$tmp"
}
trap cleanup EXIT

free_port() {
    python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'
}

db_port=$(free_port)
"${as_pg[@]}" "$pgbin/initdb" -D "$tmp/pg" -U postgres -A trust >/dev/null
"${as_pg[@]}" "$pgbin/pg_ctl" -D "$tmp/pg" -l "$tmp/pg.log" -w \
    -o "-p $db_port -c listen_addresses=127.0.0.1 -k $tmp" start >/dev/null
"$pgbin/psql" -q -h 127.0.0.1 -p "$db_port" -U postgres -v ON_ERROR_STOP=1 -f "$root/sql/IxveliaRetail_Local.sql"

server_port=$(free_port)
python3 "$root/stubs/company_server.py" "$server_port" 2>"$tmp/server.log" &
server_pid=$!
python3 -c 'import socket, sys, time
for _ in range(100):
    try: socket.create_connection(("127.0.0.1", int(sys.argv[1]))).close(); break
    except OSError: time.sleep(0.1)' "$server_port"

export RALDANEX_DB="Host=127.0.0.1;Port=$db_port;Username=postgres;Database=postgres"
export RALDANEX_SERVER="http://127.0.0.1:$server_port"
# Mono's registry and the serial numbers' salt file go to a throwaway home; the packages stay.
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="$HOME" HOME="$tmp/home"
mkdir "$HOME"
if [ $# -eq 0 ]; then
    set -- dotnet test "$root/tests"
fi
"$@"
