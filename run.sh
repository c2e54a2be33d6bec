#!/usr/bin/env bash
# Builds and serves the mapping page on http://127.0.0.1:8080/mapping_store.aspx
# (MariaDB, Mono's FastCGI server and nginx). "./run.sh test" runs the tests against it instead.
set -eu
cd "$(dirname "$0")"
top=$PWD
mkdir -p run
dpkg -s mono-devel mono-fastcgi-server4 nginx-light mariadb-server >/dev/null 2>&1 || {
  apt-get update >run/apt.log 2>&1
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-fastcgi-server4 nginx-light mariadb-server >>run/apt.log 2>&1
}
dotnet build POSMySQL -nologo -v q >run/build.log 2>&1 || { cat run/build.log; exit 1; }

pids=()
stop() {
  for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
  wait 2>/dev/null || true
}
trap stop EXIT
trap 'exit 130' INT TERM

if ! mysqladmin ping >/dev/null 2>&1; then
  service mariadb start >run/mariadb.log 2>&1
  pids+=("$(cat /run/mysqld/mysqld.pid)")
fi
mysql -e "CREATE DATABASE IF NOT EXISTS pos; CREATE USER IF NOT EXISTS 'pos'@'localhost' IDENTIFIED BY 'pos'; GRANT ALL ON pos.* TO 'pos'@'localhost';"
mysql pos <db/schema.sql

fastcgi-mono-server4 /applications=/:"$top/src" /socket=tcp:127.0.0.1:9000 >run/fastcgi.log 2>&1 &
pids+=($!)
nginx -p "$top/" -c "$top/nginx.conf" >run/nginx.log 2>&1 &
pids+=($!)

url=http://127.0.0.1:8080/mapping_store.aspx
for _ in $(seq 120); do
  curl -sf -o /dev/null "$url" && break
  sleep 1
done
if [ "${1:-}" = test ]; then
  status=0
  dotnet test tests || status=$?
  exit $status
fi
echo "Serving $url (Ctrl+C stops)"
wait
