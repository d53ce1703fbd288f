#!/usr/bin/env bash
# Starts a throwaway MariaDB server on 127.0.0.1 for the tests and the example, with the test
# database and user. Running it again while the server answers changes nothing.
set -euo pipefail

PORT=${MARIADB_PORT:-3307}
DIR=${MARIADB_DIR:-/tmp/raldaza-mariadb}
DATABASE=raldaza_test
USER_NAME=raldaza
PASSWORD=raldaza
export PATH="$PATH:/usr/sbin:/usr/local/sbin"

if ! command -v mariadbd >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

client() { mariadb --protocol=socket --socket="$DIR/mysqld.sock" -uroot "$@"; }

if ! client -e 'SELECT 1' >/dev/null 2>&1; then
    if [ ! -d "$DIR/data/mysql" ]; then
        mkdir -p "$DIR/data"
        mariadb-install-db --user=root --datadir="$DIR/data" >"$DIR/install.log" 2>&1
    fi
    setsid mariadbd --user=root --datadir="$DIR/data" --socket="$DIR/mysqld.sock" \
        --pid-file="$DIR/mysqld.pid" --log-error="$DIR/error.log" \
        --bind-address=127.0.0.1 --port="$PORT" </dev/null >/dev/null 2>&1 &
    for _ in $(seq 1 60); do
        client -e 'SELECT 1' >/dev/null 2>&1 && break
        sleep 1
    done
    client -e 'SELECT 1' >/dev/null || { cat "$DIR/error.log" >&2; exit 1; }
fi

# The anonymous users that mariadb-install-db makes would match a login from localhost before
# the test user does, and refuse its password.
client <<SQL
DELETE FROM mysql.global_priv WHERE User = '';
FLUSH PRIVILEGES;
CREATE DATABASE IF NOT EXISTS $DATABASE;
CREATE USER IF NOT EXISTS '$USER_NAME'@'%' IDENTIFIED BY '$PASSWORD';
GRANT ALL ON $DATABASE.* TO '$USER_NAME'@'%';
SQL
echo "MariaDB answers on 127.0.0.1:$PORT, database $DATABASE"
