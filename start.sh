#!/usr/bin/env bash
# Builds the site and serves it at http://127.0.0.1:18080/ with the data-service stand-in; stops them on exit.
set -e
cd "$(dirname "$0")"
web=$PWD/src/OpenData.Front
dotnet build "$web/OpenData.Front.csproj" -nologo -v q
run=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; wait; rm -rf "$run"' EXIT
python3 stubs/dataservice/server.py 2>"$run/dataservice.log" &
ROLE_CONFIGURATION=$web/ServiceConfiguration.cscfg fastcgi-mono-server4 /applications=/:"$web"/ /socket=tcp:127.0.0.1:19000 &
cat >"$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:18080;
        root $web;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:19000;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" -e "$run/error.log" &
echo "http://127.0.0.1:18080/"
wait
