#!/usr/bin/env bash
# Starts MariaDB on 127.0.0.1:3396 (as MainWindow connects: root, empty password) unless it is up,
# installing Debian's mariadb-server when it is missing, and loads db/train.sql.
set -euo pipefail
cd "$(dirname "$0")"
PORT=3396
DATADIR="${CALIBRATOR_DB_DIR:-/tmp/calibrator-mariadb}"
client() { mariadb --protocol=tcp --host=127.0.0.1 --port=$PORT --user=root "$@"; }

if ! command -v mariadbd >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi

if ! client -e 'SELECT 1' >/dev/null 2>&1; then
    if [ ! -d "$DATADIR/mysql" ]; then
        mariadb-install-db --no-defaults --user=root --datadir="$DATADIR" --auth-root-authentication-method=normal >/dev/null
    fi
    setsid mariadbd --no-defaults --user=root --datadir="$DATADIR" --port=$PORT --bind-address=127.0.0.1 \
        --socket="$DATADIR/mariadb.sock" --pid-file="$DATADIR/mariadb.pid" >"$DATADIR/mariadb.log" 2>&1 < /dev/null &
    for _ in $(seq 60); do
        client -e 'SELECT 1' >/dev/null 2>&1 && break
        sleep 1
    done
fi

client < train.sql
echo "MariaDB is up on 127.0.0.1:$PORT with the train database"
