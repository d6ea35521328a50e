#!/usr/bin/env bash
# Stand-in publisher for both launchers' update servers: fills the folder that nginx (stubs/nginx.conf)
# serves and starts nginx when it is not running. Not the real servers.
#   stubs/publish.sh apex VERSION [LAUNCHER]   an Apex Racing build (the stand-in game as RacingGame.exe);
#                                              LAUNCHER defaults to ApexLauncherApp.LauncherVersion
#   stubs/publish.sh veldelia BUILD [auto]     a signed VeldeLia build N and the launcher's trust.json;
#                                              "auto" turns on automaticDownload
#   stubs/publish.sh serve                     only start the server
# State (served files, keys, trust.json) lives in $STUBS_DIR, /tmp/launcher-stubs unless set.
set -euo pipefail
PATH=$PATH:/usr/sbin:/sbin
repo=$(cd "$(dirname "$0")/.." && pwd)
state=${STUBS_DIR:-/tmp/launcher-stubs}
game=$repo/stubs/game/bin/Debug/net48/StandInGame.exe
origin=https://localhost:18443
mkdir -p "$state/www/apex/builds" "$state/www/veldelia" "$state/tls" "$state/tmp"

built() {
    [ -f "$game" ] && [ -f "$repo/src/ApexLauncher/bin/Debug/net48/ApexLauncher.exe" ] || dotnet build "$repo/Launchers.slnx" -nologo -v q >&2
}

# A test CA and a certificate for localhost, made once; the CA joins the machine's trust (and,
# through its hook, Mono's).
tls() {
    local t=$state/tls
    if [ ! -f "$t/localhost.crt" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Launcher stand-in CA" -keyout "$t/ca.key" -out "$t/ca.crt" 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout "$t/localhost.key" -out "$t/localhost.csr" 2>/dev/null
        printf 'subjectAltName=DNS:localhost\nbasicConstraints=CA:FALSE\n' > "$t/localhost.ext"
        openssl x509 -req -in "$t/localhost.csr" -CA "$t/ca.crt" -CAkey "$t/ca.key" -CAcreateserial -days 3650 -extfile "$t/localhost.ext" -out "$t/localhost.crt" 2>/dev/null
    fi
    if ! cmp -s "$t/ca.crt" /usr/local/share/ca-certificates/launcher-stand-in-ca.crt; then
        cp "$t/ca.crt" /usr/local/share/ca-certificates/launcher-stand-in-ca.crt
        update-ca-certificates >/dev/null 2>&1
    fi
}

serve() {
    tls
    cp "$repo/stubs/nginx.conf" "$state/nginx.conf"
    # A pid file left by a killed nginx may name another process now.
    if [ -f "$state/nginx.pid" ] && [ "$(cat "/proc/$(cat "$state/nginx.pid")/comm" 2>/dev/null)" = nginx ]; then return; fi
    nginx -p "$state/" -e "$state/error.log" -c "$state/nginx.conf"
}

# zip FILE NAME OUT: OUT holds FILE under NAME.
pack() {
    local folder; folder=$(mktemp -d)
    cp "$1" "$folder/$2"
    rm -f "$3"; (cd "$folder" && python3 -m zipfile -c "$3" "$2")
    rm -rf "$folder"
}

apex() {
    local version=$1 launcher=${2:-$(grep -oP 'LauncherVersion = \K[0-9]+' "$repo/src/ApexLauncher/Program.cs")}
    local www=$state/www/apex file=apex-$1.zip
    pack "$game" RacingGame.exe "$www/builds/$file"
    cp "$repo/src/ApexLauncher/bin/Debug/net48/ApexLauncher.exe" "$www/ApexLauncher.exe"
    printf '{\n  "version": "%s",\n  "file": "%s",\n  "size": %d,\n  "sha256": "%s",\n  "notes": "Apex Racing %s: a stand-in build.",\n  "launcher": %d\n}\n' \
        "$version" "$file" "$(stat -c %s "$www/builds/$file")" "$(sha256sum "$www/builds/$file" | cut -d' ' -f1)" "$version" "$launcher" > "$www/version.json.tmp"
    mv "$www/version.json.tmp" "$www/version.json"
    echo "APEX_UPDATE_SERVER=http://127.0.0.1:18080"
}

base64hex() { python3 -c 'import base64,sys; print(base64.b64encode(bytes.fromhex(sys.argv[1])).decode())' "$1"; }

veldelia() {
    local build=$1 auto=false www=$state/www/veldelia key=$state/tls/signing.key
    [ "${2:-}" = auto ] && auto=true
    [ -f "$key" ] || openssl genrsa -out "$key" 2048 2>/dev/null
    pack "$game" ApexDragRacing.exe "$www/package-$build.zip"
    local payload=$state/tmp/payload.json
    printf '{"schemaVersion":1,"platform":"windows-x64","channel":"direct","build":%d,"version":"1.0.%d","artifactUrl":"%s/package-%d.zip","bytes":%d,"sha256":"%s","saveContract":1,"contentSchemas":[1,2],"executable":"ApexDragRacing.exe","unpackedBytes":%d,"maxFiles":1}' \
        "$build" "$build" "$origin" "$build" "$(stat -c %s "$www/package-$build.zip")" "$(sha256sum "$www/package-$build.zip" | cut -d' ' -f1)" "$(stat -c %s "$game")" > "$payload"
    printf '{"keyId":"stand-in","payload":"%s","signature":"%s"}' "$(base64 -w0 "$payload")" \
        "$(openssl dgst -sha256 -sign "$key" "$payload" | base64 -w0)" > "$www/manifest.json.tmp"
    mv "$www/manifest.json.tmp" "$www/manifest.json"
    local modulus exponent
    modulus=$(base64hex "$(openssl rsa -in "$key" -noout -modulus | cut -d= -f2)")
    exponent=$(base64hex "$(printf '%06x' "$(openssl rsa -in "$key" -noout -text | grep -oP 'publicExponent: \K[0-9]+')")")
    printf '{\n  "enabled": true,\n  "automaticDownload": %s,\n  "manifestUrl": "%s/manifest.json",\n  "keyId": "stand-in",\n  "modulus": "%s",\n  "exponent": "%s",\n  "allowedOrigins": ["%s"]\n}\n' \
        "$auto" "$origin" "$modulus" "$exponent" "$origin" > "$state/trust.json"
    echo "trust.json: $state/trust.json"
}

case "${1:-}" in
    apex) built; apex "${@:2}"; serve ;;
    veldelia) built; veldelia "${@:2}"; serve ;;
    serve) serve ;;
    *) sed -n '2,9p' "$0" >&2; exit 2 ;;
esac
