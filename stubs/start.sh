#!/usr/bin/env bash
# Starts TypistWin on this machine: builds it, starts the stand-ins it talks to on 127.0.0.1,
# points its settings at them and runs the program in this terminal.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/TypistWin/TypistWin.csproj" -v q -nologo >/dev/null
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# Licence server stand-in (stubs/LicenseServer): refuses every call; free port on 127.0.0.1.
dotnet build "$root/stubs/LicenseServer/LicenseServer.csproj" -v q -nologo >/dev/null
licence_log="$(mktemp)"
dotnet "$root/stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll" 0 >"$licence_log" 2>&1 &
pids+=($!)
for _ in $(seq 100); do grep -q '^listening on ' "$licence_log" && break; sleep 0.1; done
export WORDTYPIST_LICENSE_URL="$(sed -n 's/^listening on //p' "$licence_log")"
[ -n "$WORDTYPIST_LICENSE_URL" ] || { echo "licence server stand-in did not start" >&2; cat "$licence_log" >&2; exit 1; }

dotnet "$root/TypistWin/bin/Debug/net10.0/WordTypist.dll"
