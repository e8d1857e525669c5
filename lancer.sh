#!/usr/bin/env bash
# Démarre Bureau Facile sur l'écran courant (DISPLAY), avec le relais stand-in sur
# 127.0.0.1:8765 s'il ne répond pas déjà. Usage : ./lancer.sh [--cache]
set -eu
ici=$(cd "$(dirname "$0")" && pwd)
sortie=$ici/src/bin/Release/net48
dotnet build "$ici/src" -c Release -v q -nologo >/dev/null
gcc -shared -fPIC -o "$sortie/libuser32.so" "$ici/stubs/user32/user32.c"
if ! (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; then
    dotnet build "$ici/stubs/relais" -c Release -v q -nologo >/dev/null
    nohup dotnet "$ici/stubs/relais/bin/Release/net10.0/Relais.dll" --urls http://127.0.0.1:8765 >/dev/null 2>&1 &
    until (exec 3<>/dev/tcp/127.0.0.1/8765) 2>/dev/null; do sleep 0.2; done
fi
reglages=${XDG_CONFIG_HOME:-$HOME/.config}/BureauFacile/reglages.json
if [ ! -f "$reglages" ]; then
    mkdir -p "$(dirname "$reglages")"
    echo '{ "AdresseRelais": "ws://127.0.0.1:8765" }' >"$reglages"
fi
# Sans carte son, ALSA joue dans le vide : le son d'une demande de connexion ne boucle pas.
if [ ! -d /dev/snd ]; then
    export ALSA_CONFIG_PATH=$ici/stubs/son-muet.conf
fi
exec mono "$sortie/BureauFacile.exe" "$@"
