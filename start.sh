#!/bin/bash
# Starts the Portal: PostgreSQL, the two databases from db/ if missing, the stand-in servers,
# fastcgi-mono-server4 for src/Portal and nginx on 127.0.0.1:8080. Build first (see README).
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN=/tmp/portal-run
# The servers started here must not hold the caller's open files (a lock, for one).
for fd in $(ls /proc/$$/fd); do [ "$fd" -gt 2 ] && [ "$fd" -lt 255 ] && eval "exec $fd>&-" 2>/dev/null; done
mkdir -p "$RUN"
export MONO_IOMAP=all

# PostgreSQL
if ! pg_lsclusters -h | grep -q online; then
  ver=$(pg_lsclusters -h | awk 'NR==1{print $1}'); name=$(pg_lsclusters -h | awk 'NR==1{print $2}')
  pg_ctlcluster "$ver" "$name" start
fi
psql_su() { su postgres -c "psql -v ON_ERROR_STOP=1 -qAt $*"; }
if [ "$(psql_su "-c \"select 1 from pg_roles where rolname='portal'\"")" != "1" ]; then
  psql_su "-c \"create role portal login password 'portal'\""
fi
for db in RuntimeC Activiti; do
  if [ "$(psql_su "-c \"select 1 from pg_database where datname='$db'\"")" != "1" ]; then
    su postgres -c "createdb -O portal $db"
    file="$ROOT/db/$(echo $db | tr A-Z a-z).sql"
    PGPASSWORD=portal psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U portal -d "$db" -f "$file" >/dev/null \
      || { su postgres -c "dropdb $db"; exit 1; }
  fi
done

# Stop what an earlier start left running.
for f in "$RUN"/*.pid; do
  [ -e "$f" ] && kill "$(cat "$f")" 2>/dev/null || true
  rm -f "$f"
done
sleep 1

# The BPM engine's stand-in on the address of ActivitiUrl; wait until it answers.
nohup mono "$ROOT/stubs/ActivitiServer/bin/ActivitiServer.exe" "$ROOT/src/Portal/Web.config" > "$RUN/activiti.out" 2>&1 &
echo $! > "$RUN/activiti.pid"
bpm=$(sed -n 's/.*key="ActivitiUrl" value="\([^"]*\)".*/\1/p' "$ROOT/src/Portal/Web.config")
for i in $(seq 1 30); do
  curl -s -o /dev/null "$bpm" && break
  sleep 1
done

# The enterprise WeChat and WeChat Pay stand-in on 127.0.0.1:8082 (seed stubs/WeiXinServer/weixin.json);
# it records each message sent as a JSON line in $RUN/weixin-messages.jsonl.
wx="$ROOT/stubs/WeiXinServer"
[ -e "$wx/bin/WeiXinServer.exe" ] || dotnet build "$wx" -nologo -v q >/dev/null
nohup mono "$wx/bin/WeiXinServer.exe" "$wx/weixin.json" "$RUN/weixin-messages.jsonl" > "$RUN/weixin.out" 2>&1 &
echo $! > "$RUN/weixin.pid"
for i in $(seq 1 30); do
  curl -s -o /dev/null http://127.0.0.1:8082/ && break
  sleep 1
done

# The web application under Mono's FastCGI host.
nohup fastcgi-mono-server4 --applications=/:"$ROOT/src/Portal" --socket=tcp:127.0.0.1:9000 \
  --loglevels=Standard --logfile="$RUN/fastcgi.log" > "$RUN/fastcgi.out" 2>&1 &
echo $! > "$RUN/fastcgi.pid"

cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.run.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/body; fastcgi_temp_path $RUN/fcgi;
  proxy_temp_path $RUN/proxy; uwsgi_temp_path $RUN/uwsgi; scgi_temp_path $RUN/scgi;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src/Portal;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_read_timeout 300;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nohup nginx -c "$RUN/nginx.conf" > "$RUN/nginx.out" 2>&1 &
echo $! > "$RUN/nginx.pid"

# Wait for the application's first answer (its first request compiles Global.asax).
for i in $(seq 1 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/MapBiz/JSAPIUrl || true)
  [ "$code" = "200" ] && break
  sleep 1
done
echo "Portal: http://127.0.0.1:8080/"
