#!/usr/bin/env bash
# Starts MELDEMEX against the stand-ins: lays out the stand-in CyveLia install (client/install.sh)
# unless it exists, starts the stand-in servers (servers/standin.py) on loopback, points their
# host names at 127.0.0.1 and the central dispatcher setting at them, makes Mono trust their
# certificate, sets the Windows environment (stand-in Windows folder, windows/cmd.exe on PATH)
# and MONO_IOMAP=all, and opens the program under the display it finds (Xvfb where there is none).
#   stubs/start.sh [--no-serial] [--limited] [--proxy] [--refuse-uploads]
#     --no-serial       lay out the install again with a signon.fcr that lacks the serial
#     --limited         drop the install, so the program starts in limited mode
#     --proxy           send the program's HTTP through a proxy that asks for credentials
#                       (user proxyuser, password proxypass)
#     --refuse-uploads  the upload server refuses Send Log's zip
# Run as root (it writes /etc/hosts and the certificate stores). The stand-ins' log, the reported
# actions and the uploaded logs are kept under $MELDEMEX_STANDIN (default ~/.meldemex-standin).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
state=${MELDEMEX_STANDIN:-$HOME/.meldemex-standin}
root="$state/install"
exe="$top/src/bin/Debug/net48/MELDEMEX.exe"
install_args=() server_args=() proxy=""
for arg in "$@"; do
  case "$arg" in
    --no-serial) install_args=(--no-serial) ;;
    --limited) install_args=(--remove) ;;
    --proxy) proxy=3128; server_args+=(--proxy 3128) ;;
    --refuse-uploads) server_args+=(--refuse-uploads) ;;
    *) echo "unknown option: $arg" >&2; exit 2 ;;
  esac
done
mkdir -p "$state" "$HOME/Desktop"
[ -f "$exe" ] || dotnet build "$top/src/MELDEMEX.csproj" -nologo -v q

if [ ${#install_args[@]} -gt 0 ] || [ ! -d "$root" ]; then
  "$top/stubs/client/install.sh" "$root" "${install_args[@]}"
fi

hosts="dispatcher.example ac.dispatcher.example rt.dispatcher.example support.vendor.example www.vendor.example"
grep -q "support.vendor.example" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts

if [ ! -f "$state/standin.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=MELDEMEX stand-in" \
    -addext "subjectAltName=DNS:dispatcher.example,DNS:support.vendor.example,DNS:www.vendor.example,DNS:localhost,IP:127.0.0.1" \
    -keyout "$state/standin.key" -out "$state/standin.crt" 2>/dev/null
  cat "$state/standin.crt" "$state/standin.key" > "$state/standin.pem"
  cp "$state/standin.crt" /usr/local/share/ca-certificates/meldemex-standin.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi

# The central dispatchers of the program's settings point at the stand-in's two dispatchers.
python3 - "$exe.config" <<'PY'
import re, sys
path = sys.argv[1]
text = open(path).read()
urls = "".join("<string>http://127.0.0.1:%d/Dispatcher/</string>" % p for p in (8049, 8050))
text = re.sub(r'(<setting name="CentralDispatchers"[^>]*>\s*<value>\s*<ArrayOfString[^>]*>).*?(</ArrayOfString>)', lambda m: m.group(1) + urls + m.group(2), text, flags=re.S)
open(path, "w").write(text)
PY

python3 "$top/stubs/servers/standin.py" --state "$state/server" --cert "$state/standin.pem" --resolver 127.0.0.1 "${server_args[@]}" > "$state/server.out" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 50); do grep -q ready "$state/server.out" 2>/dev/null && break; sleep 0.1; done

export MONO_IOMAP=all WINDIR="$root/Windows" USERPROFILE="$root/Profile" ALLUSERSPROFILE="$root/AllUsers"
export PATH="$top/stubs/windows:$PATH"
[ -z "$proxy" ] || export http_proxy="http://127.0.0.1:$proxy/"
cd "$state"
if [ -n "${DISPLAY:-}" ]; then mono "$exe"; else xvfb-run -a -s "-screen 0 1024x768x24" mono "$exe"; fi
