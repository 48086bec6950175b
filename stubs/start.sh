#!/usr/bin/env bash
# Starts TypistWin on this machine: builds it, starts the stand-ins it talks to on 127.0.0.1,
# points its settings at them and runs the program in this terminal.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/TypistWin/TypistWin.csproj" -v q -nologo >/dev/null
exec dotnet "$root/TypistWin/bin/Debug/net10.0/WordTypist.dll"
