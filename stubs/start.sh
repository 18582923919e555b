#!/usr/bin/env bash
# Start command. Does the product setup's part, which no file here does: builds the solution, lays
# out the install folder (the service, parameter/key.txt, ip.txt, port.txt, scripts/ with the
# refresh-script stand-ins, Windows/System32/netsh.exe, the netsh stand-in), records INsdir and
# khash under HKLM\SOFTWARE\ObvelorSSO through the setup stand-in, then runs SyvoRio.exe under
# mono-service in the foreground: Ctrl-C or SIGTERM stops it through OnStop.
# Settings: OBVELOR_KEY, the API key (required); OBVELOR_DIR, the install folder (default run/);
# OBVELOR_IP and OBVELOR_PORT, written to ip.txt and port.txt when given (defaults 127.0.0.1 and
# 9000 when the files are new); DC_LDIF and DC_SESSIONS, the domain-controller stand-in's directory
# and sessions files (defaults stubs/directory.ldif and stubs/sessions.txt).
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
if [ -z "${OBVELOR_KEY:-}" ]; then echo "OBVELOR_KEY must hold the API key" >&2; exit 2; fi
dir=$(mkdir -p "${OBVELOR_DIR:-$top/run}" && cd "${OBVELOR_DIR:-$top/run}" && pwd)
export DC_LDIF=${DC_LDIF:-$top/stubs/directory.ldif} DC_SESSIONS=${DC_SESSIONS:-$top/stubs/sessions.txt}
export SystemRoot=$dir/Windows

dotnet build "$top/SyvoRio.slnx" -nologo -v q >&2
mkdir -p "$dir/parameter" "$dir/scripts" "$SystemRoot/System32"
cp "$top"/src/SyvoRio/bin/Debug/net48/*.{exe,dll,config} "$dir/"
cp "$top/stubs/Netsh/bin/Debug/net48/netsh.exe" "$SystemRoot/System32/"
cp "$top/stubs/Scripts/bin/Debug/net48/DirectoryStandIn.dll" "$dir/scripts/"
for script in all_users all_groups group_members active_users logs_groups server_rule; do
  cp "$top/stubs/Scripts/bin/Debug/net48/refresh_script.exe" "$dir/scripts/$script.exe"
done

printf '%s' "$OBVELOR_KEY" > "$dir/parameter/key.txt"
if [ -n "${OBVELOR_IP:-}" ] || [ ! -f "$dir/parameter/ip.txt" ]; then echo "${OBVELOR_IP:-127.0.0.1}" > "$dir/parameter/ip.txt"; fi
if [ -n "${OBVELOR_PORT:-}" ] || [ ! -f "$dir/parameter/port.txt" ]; then echo "${OBVELOR_PORT:-9000}" > "$dir/parameter/port.txt"; fi
mono "$top/stubs/Setup/bin/Debug/net48/setup.exe" "INsdir=$dir" "khash=$(sha256sum "$dir/parameter/key.txt" | cut -d' ' -f1)"

rm -f "$dir/service.lock"
cd "$dir"
exec mono-service --no-daemon "-l:$dir/service.lock" "-d:$dir" SyvoRio.exe
