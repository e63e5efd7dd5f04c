#!/bin/bash
# Installs what is missing, starts MariaDB, loads the schema, builds, and serves src/ through
# fastcgi-mono-server4 behind nginx at http://127.0.0.1:8080/ResultUPIRazorPay.aspx. Run as root.
set -e
cd "$(dirname "$0")"
ROOT=$PWD RUN=$PWD/.run
mkdir -p "$RUN"
if ! dpkg -s mono-fastcgi-server4 nginx-light mariadb-server curl >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-fastcgi-server4 nginx-light mariadb-server curl >/dev/null
fi
if ! mysqladmin ping >/dev/null 2>&1; then
    mkdir -p /run/mysqld && chown mysql: /run/mysqld
    mysqld_safe >/dev/null 2>&1 &
    until mysqladmin ping >/dev/null 2>&1; do sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS pg; CREATE USER IF NOT EXISTS 'pg'@'localhost' IDENTIFIED BY 'pg'; GRANT ALL ON pg.* TO 'pg'@'localhost';"
mysql pg < db/schema.sql
dotnet build FT/FT.csproj -nologo -v q

# Ends the fastcgi server that an earlier run of this script started, by its id
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null && sleep 1
fastcgi-mono-server4 --applications=/:"$ROOT/src" --socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $ROOT/src;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
        }
    }
}
CONF
if [ -f "$RUN/nginx.pid" ] && kill -0 "$(cat "$RUN/nginx.pid")" 2>/dev/null; then
    nginx -c "$RUN/nginx.conf" -s reload
else
    nginx -c "$RUN/nginx.conf"
fi
for i in $(seq 120); do
    curl -sf http://127.0.0.1:8080/ResultUPIRazorPay.aspx >/dev/null && echo "Serving http://127.0.0.1:8080/ResultUPIRazorPay.aspx" && exit 0
    sleep 1
done
echo "The page did not answer; see $RUN/fastcgi.log" >&2
exit 1
