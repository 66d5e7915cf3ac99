#!/usr/bin/env bash
# Builds both parts, lays the example static content site and the example page site out in a
# folder (the first argument, else a new temporary one) and serves them on loopback: one
# fastcgi-mono-server4 for each site, nginx in front. Ctrl-C (or SIGTERM) stops all three.
# Ports: STATIC_PORT (8081), SITE_PORT (8080), STATIC_FASTCGI_PORT (9081), SITE_FASTCGI_PORT (9080).
# Files already in the folder are kept, so a caller may lay out its own Web.config first.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir=${1:-$(mktemp -d)}; mkdir -p "$dir"; dir=$(cd "$dir" && pwd)
static_port=${STATIC_PORT:-8081}; site_port=${SITE_PORT:-8080}
static_fastcgi=${STATIC_FASTCGI_PORT:-9081}; site_fastcgi=${SITE_FASTCGI_PORT:-9080}

for project in Fenlano.Mscd.Client Fenlano.Mscd; do
  dotnet build "$here/$project" -nologo -v quiet >&2
done
cp -rn "$here/example/static" "$here/example/site" "$dir/"
mkdir -p "$dir/static/bin" "$dir/site/bin" "$dir/nginx"
cp "$here"/Fenlano.Mscd/bin/Debug/net48/*.dll "$dir/static/bin/"
cp "$here"/Fenlano.Mscd.Client/bin/Debug/net48/*.dll "$dir/site/bin/"
sed -i "s|@STATIC_DIR@|$dir/static|; s|@STATIC_ADDRESS@|http://127.0.0.1:$static_port/|" "$dir/site/Web.config"

server() { # port, site folder, fastcgi port
  echo "server { listen 127.0.0.1:$1; root $2; location / { include /etc/nginx/fastcgi_params;"
  echo "  fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;"
  echo "  fastcgi_pass 127.0.0.1:$3; } }"
}
cat > "$dir/nginx/nginx.conf" <<CONF
daemon off; pid $dir/nginx/nginx.pid; error_log $dir/nginx/error.log;
events {}
http {
  access_log off; client_body_temp_path $dir/nginx/body; fastcgi_temp_path $dir/nginx/fastcgi;
  $(server "$static_port" "$dir/static" "$static_fastcgi")
  $(server "$site_port" "$dir/site" "$site_fastcgi")
}
CONF

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
fastcgi-mono-server4 "/applications=/:$dir/static/" "/socket=tcp:127.0.0.1:$static_fastcgi" & pids+=($!)
fastcgi-mono-server4 "/applications=/:$dir/site/" "/socket=tcp:127.0.0.1:$site_fastcgi" & pids+=($!)
nginx -c "$dir/nginx/nginx.conf" & pids+=($!)
echo "static site: http://127.0.0.1:$static_port/"
echo "example page: http://127.0.0.1:$site_port/Default.aspx"
wait
