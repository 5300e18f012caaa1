#!/usr/bin/env bash
# Starts (or stops) SgHqService in its host: Mono's fastcgi-mono-server4 behind nginx, both on 127.0.0.1
# (the site on port CYDEREX_WEB_PORT, default 8380), after the PostgreSQL stand-in and a build of the site.
# Usage: stubs/web.sh start|stop
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
state=$repo/.state/web
site=$repo/src/Source/Services/SgHqService
port=${CYDEREX_WEB_PORT:-8380}
fcgi=$((port + 1))

stop() {
	for p in nginx fastcgi; do
		[ -f "$state/$p.pid" ] && kill "$(cat "$state/$p.pid")" 2>/dev/null || true
		rm -f "$state/$p.pid"
	done
}

case "${1:-start}" in
stop) stop; exit 0 ;;
start) ;;
*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac

missing=""
command -v fastcgi-mono-server4 >/dev/null || missing="mono-complete mono-fastcgi-server4"
command -v nginx >/dev/null || [ -x /usr/sbin/nginx ] || missing="$missing nginx"
if [ -n "$missing" ]; then
	[ "$(id -u)" = 0 ] || { echo "missing: $missing (install them as root)" >&2; exit 1; }
	DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing >/dev/null
fi
bash "$repo/stubs/pg.sh"
dotnet build "$site/SgHqService.csproj" -nologo -v q
stop
mkdir -p "$state/tmp" "$state/client_body"
TMPDIR=$state/tmp nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi > "$state/fastcgi.log" 2>&1 &
echo $! > "$state/fastcgi.pid"
sed -e "s#@USER@#$(id -un)#; s#@STATE@#$state#g; s#@PORT@#$port#; s#@FCGI@#$fcgi#; s#@SITE@#$site#" "$repo/stubs/nginx.conf" > "$state/nginx.conf"
/usr/sbin/nginx -c "$state/nginx.conf" -p "$state" -e "$state/nginx-error.log"
for i in $(seq 120); do
	curl -sf "http://127.0.0.1:$port/WebServices/Admin.asmx/GetServerTime" >/dev/null && { echo "SgHqService on http://127.0.0.1:$port/WebServices/ (log $state/fastcgi.log)"; exit 0; }
	sleep 1
done
echo "SgHqService did not answer; see $state/fastcgi.log" >&2
exit 1
