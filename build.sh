#!/usr/bin/env bash
# Installs the npm packages when missing, builds the stand-in site into out/Site and the two
# scripts with the Script# stand-in (stubs/ScriptSharp) into out/:
# out/Retro.js (all kept src/ files but VallaVo/VallaVoMain.cs) and out/VallaVo.js
# (all kept src/ files but VallaVo/BelriniaRetroMain.cs).
# Left out of both: ZendeNex/SqlThings.cs, ZendeNex/sqlthingdata.cs, ZendeNex/dalvira.cs (see README).
set -euo pipefail
cd "$(dirname "$0")"
[ -d node_modules/tinymce ] || npm ci --no-audit --no-fund
dotnet build stubs/Site -c Release -o out/Site -nologo -v q
dotnet build stubs/ScriptSharp -c Release -o out/ScriptSharp -nologo -v q >/dev/null || dotnet build stubs/ScriptSharp -c Release -o out/ScriptSharp -nologo
kept=$(find src -name '*.cs' ! -path src/ZendeNex/SqlThings.cs ! -path src/ZendeNex/sqlthingdata.cs ! -path src/ZendeNex/dalvira.cs | sort)
status=0
dotnet out/ScriptSharp/ScriptSharp.dll out/Retro.js $(echo "$kept" | grep -v '^src/VallaVo/VallaVoMain.cs$') || status=1
dotnet out/ScriptSharp/ScriptSharp.dll out/VallaVo.js $(echo "$kept" | grep -v '^src/VallaVo/BelriniaRetroMain.cs$') || status=1
exit $status
