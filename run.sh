#!/usr/bin/env bash
# bash run.sh test: richtet die Maschine ein, baut alles und führt die Tests aus.
# bash run.sh:      richtet ein, baut und startet das Programm; jede Zeile auf seiner
#                   Eingabe ist, was die Seite tut (siehe README.md).
# Beide starten Xvfb, wenn kein Bildschirm da ist, und den Stand-in für updates.example.
set -euo pipefail
cd "$(dirname "$0")"
bash setup.sh
dotnet build stubs/updates -nologo -v q
if [ "${1:-}" = test ]; then
  dotnet build tests -nologo -v q
  export UPDATE_ORDNER=$(mktemp -d) XDG_DATA_HOME=$(mktemp -d) DISPLAY=
else
  dotnet build src/app-schalen/brasavel -nologo -v q
  export UPDATE_ORDNER=$PWD/setups
  mkdir -p setups
fi

dienste=()
trap 'kill ${dienste[@]} 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  Xvfb :77 -screen 0 1280x800x24 -nolisten tcp 2>/dev/null & dienste+=($!)
fi
dotnet stubs/updates/bin/Debug/net10.0/Updates.dll "$UPDATE_ORDNER" >/dev/null & dienste+=($!)
until (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do kill -0 "${dienste[-1]}"; sleep 0.5; done

if [ "${1:-}" = test ]; then
  mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/BrasaVel.Tests.dll -noshadow
else
  mono src/app-schalen/brasavel/bin/Debug/net48/BrasaVel.exe
fi
