#!/usr/bin/env bash
# Installs what the API needs (MariaDB, libgdiplus, fonts for NPOI), starts MariaDB and
# creates the database user of src/appsettings.json. The API creates its schema at start.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v mariadbd >/dev/null || ! ldconfig -p | grep -q libgdiplus || ! command -v fc-list >/dev/null; then
    apt-get update -qq
    apt-get install -y -qq mariadb-server libgdiplus fontconfig fonts-dejavu-core >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    service mariadb start >/dev/null
fi
for host in localhost 127.0.0.1; do
    mariadb -uroot -e "CREATE USER IF NOT EXISTS 'webapi'@'$host' IDENTIFIED BY 'webapi'; GRANT ALL ON *.* TO 'webapi'@'$host';"
done
