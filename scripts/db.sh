#!/bin/sh
# Private MariaDB server for this checkout, standing in for SQL Server.
# Data, socket, pid and log live in .db/ at the checkout root; it listens on
# 127.0.0.1:13306 (src/App.config: DBServerName "127.0.0.1,13306", user and
# password "storage").
#   scripts/db.sh start   start it (creates the data folder on first start)
#   scripts/db.sh stop    shut it down
set -e

root=$(cd "$(dirname "$0")/.." && pwd)
dir="$root/.db"
port=13306
sock="$dir/mariadb.sock"
pidfile="$dir/mariadb.pid"
me=$(id -un)

running()
{
    [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null
}

answers()
{
    mariadb-admin --no-defaults --socket="$sock" --user="$me" ping >/dev/null 2>&1
}

start()
{
    if running && answers; then
        echo "MariaDB already running on 127.0.0.1:$port"
        return 0
    fi
    mkdir -p "$dir"
    if [ ! -d "$dir/data/mysql" ]; then
        mariadb-install-db --no-defaults --datadir="$dir/data" --user="$me" \
            --lower-case-table-names=1 --skip-test-db >"$dir/install.log" 2>&1 \
            || { cat "$dir/install.log" >&2; exit 1; }
    fi
    # setsid: the server outlives this script and the shell that ran it.
    setsid mariadbd --no-defaults --user="$me" --datadir="$dir/data" \
        --socket="$sock" --pid-file="$pidfile" --log-error="$dir/error.log" \
        --bind-address=127.0.0.1 --port="$port" --skip-name-resolve \
        --lower-case-table-names=1 --log-bin-trust-function-creators=1 \
        --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        --max-allowed-packet=256M --max-connections=1000 </dev/null >/dev/null 2>&1 &
    i=0
    until answers; do
        i=$((i + 1))
        if [ $i -gt 60 ]; then
            echo "MariaDB did not start; see $dir/error.log" >&2
            tail -20 "$dir/error.log" >&2
            exit 1
        fi
        sleep 0.5
    done
    # The service's account (App.config DBUserName / DBPassword); idempotent.
    mariadb --no-defaults --socket="$sock" --user="$me" <<'SQL'
CREATE USER IF NOT EXISTS 'storage'@'127.0.0.1' IDENTIFIED BY 'storage';
CREATE USER IF NOT EXISTS 'storage'@'localhost' IDENTIFIED BY 'storage';
GRANT ALL PRIVILEGES ON *.* TO 'storage'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'storage'@'localhost' WITH GRANT OPTION;
SQL
    echo "MariaDB running on 127.0.0.1:$port (data in $dir)"
}

stop()
{
    if ! running; then
        echo "MariaDB not running"
        return 0
    fi
    pid=$(cat "$pidfile")
    mariadb-admin --no-defaults --socket="$sock" --user="$me" shutdown >/dev/null 2>&1 \
        || kill "$pid" 2>/dev/null || true
    i=0
    while kill -0 "$pid" 2>/dev/null; do
        i=$((i + 1))
        if [ $i -gt 60 ]; then
            echo "MariaDB (pid $pid) did not stop" >&2
            exit 1
        fi
        sleep 0.5
    done
    echo "MariaDB stopped"
}

case "$1" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
