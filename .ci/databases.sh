#!/usr/bin/env bash
# Installs PostgreSQL and MariaDB (Debian 12, as root), starts both on loopback and creates the test database and user
# that tests/IntegrationJobsTests.cs uses by default (user dravazo, password dravazo, database dravazo_test).
# Safe to run again: installs only what is missing and starts only what is not running.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
APT="apt-get -o DPkg::Lock::Timeout=900 -y -qq"
if ! command -v pg_lsclusters >/dev/null || ! command -v mariadb >/dev/null; then
	apt-get -o DPkg::Lock::Timeout=900 update -qq
	$APT install postgresql mariadb-server >/dev/null
fi
# PostgreSQL listens on localhost only by default.
read -r PGV PGC _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$PGV" "$PGC" status >/dev/null 2>&1 || pg_ctlcluster "$PGV" "$PGC" start
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='dravazo'\"" | grep -q 1 \
	|| su postgres -c "psql -qc \"CREATE ROLE dravazo LOGIN PASSWORD 'dravazo'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='dravazo_test'\"" | grep -q 1 \
	|| su postgres -c "psql -qc \"CREATE DATABASE dravazo_test OWNER dravazo\""
# MariaDB: Debian binds it to 127.0.0.1.
mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for _ in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb -e "CREATE DATABASE IF NOT EXISTS dravazo_test;
CREATE USER IF NOT EXISTS 'dravazo'@'localhost' IDENTIFIED BY 'dravazo';
CREATE USER IF NOT EXISTS 'dravazo'@'127.0.0.1' IDENTIFIED BY 'dravazo';
GRANT ALL ON dravazo_test.* TO 'dravazo'@'localhost';
GRANT ALL ON dravazo_test.* TO 'dravazo'@'127.0.0.1';"
echo "DATABASES_READY postgres=127.0.0.1:5432 mariadb=127.0.0.1:3306 user=dravazo db=dravazo_test"
