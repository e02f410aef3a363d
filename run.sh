#!/usr/bin/env bash
# ./run.sh start: starts the add-in as its host would, with its database, settings and the
# stand-in server. ./run.sh test: builds and runs the tests. Both first install what is missing.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libmono-sqlite4.0-cil libmono-system-windows-forms4.0-cil ca-certificates-mono xvfb xauth sqlite3 openssl"
dpkg -s $packages >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null; }
run=$PWD/.run
mkdir -p "$run"
# One certificate for localhost for this user, trusted for Mono, whatever the checkout.
certs=$HOME/.config/mceauction
mkdir -p "$certs"
[ -f "$certs/cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
cert-sync --user "$certs/cert.pem" >/dev/null

serve() { # serve DATA PORT: the stand-in server, stopped when this script ends
    python3 stubs/server.py "$1" "$2" "$certs/cert.pem" "$certs/key.pem" &
    trap "kill $!" EXIT
    until python3 -c "import socket; socket.create_connection(('localhost', $2))" 2>/dev/null; do sleep 0.2; done
}

if [ "${1:-}" = test ]; then
    dotnet build tests -nologo -v q
    port=$(python3 -c "import socket; s = socket.socket(); s.bind(('localhost', 0)); print(s.getsockname()[1])")
    export MONO_REGISTRY_PATH=$run/test-registry MCEAUCTION_DATA=$run/test-data.json MCEAUCTION_SERVER=localhost:$port
    rm -rf "$MONO_REGISTRY_PATH"
    echo '{"customers": {}, "items": []}' > "$MCEAUCTION_DATA"
    serve "$MCEAUCTION_DATA" "$port"
    xvfb-run -a dotnet test tests --no-build -nologo
    exit
fi

dotnet build example -nologo -v q
[ -f "$run/sysdata.mdb" ] || sqlite3 "$run/sysdata.mdb" < src/Galvira/mceAuction/sysdata.sql
[ -f "$run/data.json" ] || cp stubs/sample.json "$run/data.json"
export MONO_REGISTRY_PATH=$run/registry
settings=$MONO_REGISTRY_PATH/LocalMachine/software/galvira/mceauction
[ -f "$settings/values.xml" ] || { mkdir -p "$settings"; cat > "$settings/values.xml" <<XML
<values>
<value name="InstallDir" type="string">$run/</value>
<value name="ServerUrl" type="string">localhost:8443</value>
<value name="CUID" type="string">DEMO-CUID</value>
<value name="eBayAPIUrl" type="string">https://localhost:8443/ws/api.dll</value>
<value name="Debug" type="string">1</value>
</values>
XML
}
serve "$run/data.json" 8443
xvfb-run -a mono example/bin/Debug/net48/example.exe
