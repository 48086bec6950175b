#!/usr/bin/env bash
# Starts TypistWin on this machine: builds it, starts the stand-ins it talks to on 127.0.0.1,
# points its settings at them and runs the program in this terminal.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/TypistWin/TypistWin.csproj" -v q -nologo >/dev/null
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
# The base URL a stand-in prints as "listening on <url>" into its log ($1, named $2), once it is ready.
listening() {
  for _ in $(seq 200); do grep -q '^listening on ' "$1" && break; sleep 0.1; done
  sed -n 's/^listening on //p' "$1" | grep . || { echo "$2 stand-in did not start" >&2; cat "$1" >&2; exit 1; }
}

# Licence server stand-in (stubs/LicenseServer): refuses every call; free port on 127.0.0.1.
dotnet build "$root/stubs/LicenseServer/LicenseServer.csproj" -v q -nologo >/dev/null
licence_log="$(mktemp)"
dotnet "$root/stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll" 0 >"$licence_log" 2>&1 &
pids+=($!)
WORDTYPIST_LICENSE_URL="$(listening "$licence_log" "licence server")"
export WORDTYPIST_LICENSE_URL

# Update feed stand-in (stubs/UpdateFeed): a signed release made from this build, version
# $UPDATE_FEED_VERSION (1.0.1 unless set); the apply script of `install` runs under the PowerShell
# dotnet tool (installed once into .run/) through the powershell.exe shim.
dotnet build "$root/stubs/UpdateFeed/UpdateFeed.csproj" -v q -nologo >/dev/null
mkdir -p "$root/.run" "${XDG_DATA_HOME:-$HOME/.local/share}"
feed_log="$root/.run/update-feed.log"
: >"$feed_log"
[ -x "$root/.run/powershell/pwsh" ] \
  || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.run/powershell" >/dev/null \
  || echo "warning: the PowerShell dotnet tool did not install; install cannot run its apply script" >&2
export PATH="$root/stubs/UpdateFeed/shim:$root/.run/powershell:$PATH"
dotnet "$root/stubs/UpdateFeed/bin/Debug/net10.0/UpdateFeed.dll" "$root/TypistWin/bin/Debug/net10.0" \
  "${UPDATE_FEED_VERSION:-1.0.1}" 0 $$ >"$feed_log" 2>&1 &
pids+=($!)
WORDTYPIST_UPDATE_URL="$(listening "$feed_log" "update feed")"
export WORDTYPIST_UPDATE_URL

# Word (stubs/WordStandIn): a sample document in .run/word/, the document as it is now in
# .run/word/output.txt, and .run/word/control for acting as Word's user (see README.md).
dotnet build "$root/stubs/WordStandIn/WordStandIn.csproj" -v q -nologo >/dev/null
word="$root/.run/word"
mkdir -p "$word"
: >"$word/control"
[ -f "$word/document.txt" ] || printf '%s\n' 'TypistWin 试用文档' '这是 Word 替身里的文档，光标在下面的空段落里：' '|' '姓名¤城市¤¤' '张三¤北京¤¤' '最后一段。' >"$word/document.txt"
export TYPISTWIN_WORD="$root/stubs/WordStandIn/bin/Debug/net10.0/WordStandIn.dll"
export TYPISTWIN_WORD_DOCUMENT="$word/document.txt" TYPISTWIN_WORD_OUTPUT="$word/output.txt" TYPISTWIN_WORD_CONTROL="$word/control"

dotnet "$root/TypistWin/bin/Debug/net10.0/WordTypist.dll"
