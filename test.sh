#!/usr/bin/env bash
# Builds the tests and the stand-in for the public servers (stubs/StandIn), starts the stand-in and
# runs the tests through its proxy; the stand-in is stopped however the tests end. Everything is
# built before any proxy variable is set, so NuGet is reached directly. The app's data folder goes
# to a fresh temporary folder.
set -euo pipefail
cd "$(dirname "$0")"

# Build step: the app (WPF compiles here but doesn't run), the tests and the stand-in.
dotnet build src/PelleRia.csproj --nologo -v q
dotnet build tests/PelleRia.Tests/PelleRia.Tests.csproj --nologo -v q
dotnet build stubs/StandIn/StandIn.csproj --nologo -v q

tmp="$(mktemp -d)"
standin=""
stop() {
    if [ -n "$standin" ]; then kill "$standin" 2>/dev/null || true; wait "$standin" 2>/dev/null || true; fi
    rm -rf "$tmp"
}
trap stop EXIT

# Port 0 takes free ports, so two runs at once don't collide; the ready line names the proxy.
dotnet stubs/StandIn/bin/Debug/net10.0/StandIn.dll --proxy-port 0 --http-port 0 --https-port 0 \
    --ca "$tmp/standin-ca.pem" >"$tmp/standin.log" 2>&1 &
standin=$!
for _ in $(seq 300); do
    grep -q '^StandIn ready' "$tmp/standin.log" && break
    kill -0 "$standin" 2>/dev/null || break
    sleep 0.1
done
proxy="$(sed -n 's/^StandIn ready: proxy \(http:[^ ]*\) .*/\1/p' "$tmp/standin.log")"
if [ -z "$proxy" ]; then
    echo "The stand-in didn't get ready:" >&2
    cat "$tmp/standin.log" >&2
    exit 1
fi

# Proxy variables from the caller's environment would win over these or bypass the stand-in.
mkdir "$tmp/config"
env -u http_proxy -u https_proxy -u all_proxy -u ALL_PROXY -u no_proxy -u NO_PROXY \
    HTTPS_PROXY="$proxy" HTTP_PROXY="$proxy" SSL_CERT_FILE="$tmp/standin-ca.pem" XDG_CONFIG_HOME="$tmp/config" \
    dotnet test tests/PelleRia.Tests/PelleRia.Tests.csproj --no-build --nologo
