#!/usr/bin/env bash
# Stand-in for the pack servers: lays out three servers under DIR and serves them
# with nginx on 127.0.0.1:PORT, in the foreground, until it is stopped.
#   /small   version.txt and a pack under 4 MB (one stream)
#   /big     version.txt and a pack over 4 MB (8 ranged parts), sent at 500 KB/s a request
#   /nopack  version.txt and no pack (the download falls over to the next server)
# Usage: stubs/serve.sh DIR [PORT] [VERSION]; DIR/access.log logs every request.
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd); port=${2:-8080}; version=${3:-1}
stubs=$(cd "$(dirname "$0")" && pwd)
rm -rf "$dir"/{small,big,nopack,pack}
app=$dir/pack/launcher/TormenixLauncher
mkdir -p "$dir"/{small,big,nopack} "$app"/{app,runtime/bin} "$dir"/pack/{assets/indexes,versions/tormenix}
mcs -out:"$app"/runtime/bin/javaw.exe "$stubs"/javaw.cs
echo "placeholder launcher jar" > "$app"/app/tormenix-launcher.jar
echo '{"objects":{}}' > "$dir"/pack/assets/indexes/tormenix.json
echo '{"id":"tormenix"}' > "$dir"/pack/versions/tormenix/tormenix.json
(cd "$dir"/pack && zip -qr "$dir"/small/tormenix-core.zip .)
mkdir -p "$dir"/pack/assets/objects && head -c 5000000 /dev/urandom > "$dir"/pack/assets/objects/big.bin
(cd "$dir"/pack && zip -qr "$dir"/big/tormenix-core.zip .)
for s in small big nopack; do echo "$version" > "$dir/$s/version.txt"; done
cat > "$dir"/nginx.conf <<CONF
daemon off;
master_process off;
pid $dir/nginx.pid;
events {}
http {
  access_log $dir/access.log;
  server { listen 127.0.0.1:$port; root $dir; location /big/ { limit_rate 500k; } }
}
CONF
exec nginx -e "$dir"/error.log -p "$dir" -c "$dir"/nginx.conf
