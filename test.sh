#!/usr/bin/env bash
# Builds the solution and runs every test project. Installs what is missing (Mono for the net48 parts,
# PostgreSQL and MariaDB for the database tests), starts both servers on 127.0.0.1 in throw-away data
# folders, hands their connection strings to the tests (BACKEND_PGSQL, BACKEND_MARIADB), stops them
# whatever happens, and exits with the tests' status. The last line is "N passed, N failed".
set -u
cd "$(dirname "$0")"
root=$(pwd)

need=()
command -v mono >/dev/null || need+=(mono-complete)
ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || need+=(postgresql)
command -v mariadbd >/dev/null || [ -x /usr/sbin/mariadbd ] || need+=(mariadb-server)
if [ ${#need[@]} -gt 0 ]; then
  echo "installing: ${need[*]}"
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq >/dev/null && apt-get install -y -qq "${need[@]}" >/dev/null || { echo "could not install ${need[*]}"; exit 1; }
fi

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }
as_user() { if [ "$(id -u)" = 0 ]; then runuser -u "$1" -- "${@:2}"; else "${@:2}"; fi; }
data=$(mktemp -d /tmp/backend-db.XXXXXX)
chmod 755 "$data"
pg_pid=""; my_pid=""
stop_servers() {
  [ -n "$pg_pid" ] && kill "$pg_pid" 2>/dev/null
  [ -n "$my_pid" ] && kill "$my_pid" 2>/dev/null
  wait 2>/dev/null
  rm -rf "$data"
}
trap stop_servers EXIT

# PostgreSQL (its server refuses to run as root: initdb and postgres run as the postgres user).
pgbin=$(dirname "$(ls /usr/lib/postgresql/*/bin/initdb | sort -V | tail -n 1)")
pg_port=$(free_port)
mkdir -p "$data/pg"
[ "$(id -u)" = 0 ] && chown postgres "$data/pg"
as_user postgres "$pgbin/initdb" -D "$data/pg" -U postgres --auth=trust >/dev/null
as_user postgres "$pgbin/postgres" -D "$data/pg" -p "$pg_port" -k "$data/pg" -c listen_addresses=127.0.0.1 -c fsync=off >"$data/pg.log" 2>&1 &
pg_pid=$!

# MariaDB.
my_port=$(free_port)
mkdir -p "$data/my"
[ "$(id -u)" = 0 ] && chown mysql "$data/my"
as_user mysql mariadb-install-db --no-defaults --datadir="$data/my" --auth-root-authentication-method=normal >/dev/null 2>&1
as_user mysql /usr/sbin/mariadbd --no-defaults --datadir="$data/my" --port="$my_port" --bind-address=127.0.0.1 \
  --socket="$data/my/mysqld.sock" --pid-file="$data/my/mysqld.pid" --skip-log-bin --skip-name-resolve >"$data/my.log" 2>&1 &
my_pid=$!

for i in $(seq 60); do
  "$pgbin/pg_isready" -h 127.0.0.1 -p "$pg_port" -q && mariadb --no-defaults -S "$data/my/mysqld.sock" -uroot -e "select 1" >/dev/null 2>&1 && break
  sleep 1
done
psql -q -h 127.0.0.1 -p "$pg_port" -U postgres -c "create user backend password 'backend' superuser" -c "create database backend owner backend" >/dev/null \
  || { echo "PostgreSQL did not start"; cat "$data/pg.log"; exit 1; }
mariadb --no-defaults -S "$data/my/mysqld.sock" -uroot -e "create database backend; create user 'backend'@'%' identified by 'backend'; grant all on *.* to 'backend'@'%' with grant option;" \
  || { echo "MariaDB did not start"; cat "$data/my.log"; exit 1; }

export BACKEND_PGSQL="Host=127.0.0.1;Port=$pg_port;Username=backend;Password=backend;Database=backend"
export BACKEND_MARIADB="Server=127.0.0.1;Port=$my_port;User ID=backend;Password=backend;Database=backend"

dotnet test "$root/BackEnd.sln" 2>&1 | tee "$data/test.log"
status=${PIPESTATUS[0]}
python3 - "$data/test.log" <<'PY'
import re, sys
passed = failed = 0
for line in open(sys.argv[1], errors="replace"):
    m = re.search(r"Failed:\s*(\d+),\s*Passed:\s*(\d+)", line)
    if m:
        failed += int(m.group(1)); passed += int(m.group(2))
print(f"{passed} passed, {failed} failed")
PY
exit "$status"
