#!/usr/bin/env bash
# Starts TypistWin on this machine: builds it, starts the stand-ins it talks to on 127.0.0.1,
# points its settings at them and runs the program in this terminal.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dotnet build "$root/TypistWin/TypistWin.csproj" -v q -nologo >/dev/null
# Word (stubs/WordStandIn): a sample document in .run/word/, the document as it is now in
# .run/word/output.txt, and .run/word/control for acting as Word's user (see README.md).
dotnet build "$root/stubs/WordStandIn/WordStandIn.csproj" -v q -nologo >/dev/null
word="$root/.run/word"
mkdir -p "$word"
: >"$word/control"
[ -f "$word/document.txt" ] || printf '%s\n' 'TypistWin 试用文档' '这是 Word 替身里的文档，光标在这里：|' '姓名¤城市¤¤' '张三¤北京¤¤' '最后一段。' >"$word/document.txt"
export TYPISTWIN_WORD="$root/stubs/WordStandIn/bin/Debug/net10.0/WordStandIn.dll"
export TYPISTWIN_WORD_DOCUMENT="$word/document.txt" TYPISTWIN_WORD_OUTPUT="$word/output.txt" TYPISTWIN_WORD_CONTROL="$word/control"
exec dotnet "$root/TypistWin/bin/Debug/net10.0/WordTypist.dll"
