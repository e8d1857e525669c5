#!/usr/bin/env bash
# Construit le programme, les stand-ins et les tests, démarre ce qu'il leur faut (Xvfb s'il n'y
# a pas d'écran, le relais stand-in sur 127.0.0.1:8766) puis lance les tests sous Mono.
set -eu
cd "$(dirname "$0")"
dotnet build tests -c Release -v q -nologo
dotnet build stubs/relais -c Release -v q -nologo
sortie=tests/bin/Release/net48
gcc -shared -fPIC -o $sortie/libuser32.so stubs/user32/user32.c

tmp=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$tmp"' EXIT
if [ -z "${DISPLAY:-}" ]; then
    Xvfb -displayfd 3 -screen 0 1280x800x24 3>"$tmp/ecran" 2>/dev/null &
    while [ ! -s "$tmp/ecran" ]; do sleep 0.1; done
    export DISPLAY=:$(cat "$tmp/ecran")
fi
dotnet stubs/relais/bin/Release/net10.0/Relais.dll --urls http://127.0.0.1:8766 >"$tmp/relais.log" 2>&1 &
until (exec 3<>/dev/tcp/127.0.0.1/8766) 2>/dev/null; do sleep 0.2; done

export XDG_CONFIG_HOME=$tmp BUREAUFACILE_ENTREES=$tmp/entrees.txt BUREAUFACILE_RELAIS=ws://127.0.0.1:8766
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" $sortie/BureauFacile.Tests.dll -noappdomain "$@"
